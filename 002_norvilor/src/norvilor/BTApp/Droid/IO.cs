using System.IO;
using norvilor.BTApp.Foundation.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(norvilor.BTApp.Droid.IO))]

namespace norvilor.BTApp.Droid
{
    /// <summary>
    /// File access through System.IO; callers pass full paths under the app's files folder.
    /// Assets are read from the Assets folder beside the app.
    /// </summary>
    public class IO : IIO
    {
        public bool DirectoryExists(string path) => Directory.Exists(path);

        public bool FileExists(string path) => File.Exists(path);

        /// <summary>
        /// Deletes the folder with all its content.
        /// </summary>
        public void DeleteDirectory(string path) => Directory.Delete(path, true);

        public void DeleteFile(string path) => File.Delete(path);

        /// <summary>
        /// Creates missing parent folders too; flagAsNoBackup is not used.
        /// </summary>
        public void CreateDirectory(string path, bool flagAsNoBackup) => Directory.CreateDirectory(path);

        public string[] GetFilesInDirectory(string path) => Directory.GetFiles(path);

        public string[] GetFoldersInDirectory(string path) => Directory.GetDirectories(path);

        public Stream OpenRead(string path) => File.OpenRead(path);

        /// <summary>
        /// Replaces any existing file.
        /// </summary>
        public Stream OpenWrite(string path) => File.Create(path);

        public Stream ReadAsset(string assetFilePath) => File.OpenRead(Path.Combine(System.AppContext.BaseDirectory, "Assets", assetFilePath));
    }
}
