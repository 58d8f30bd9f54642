/*
 * File-system abstraction over string paths: existence checks, deletion, directory creation and
 * listing, read and write streams, and reading bundled assets. CreateDirectory can also flag a
 * folder as excluded from backup. The caller owns each returned Stream and must dispose it.
 */
using System.IO;

namespace norvilor.BTApp.Foundation.Interfaces
{
    public interface IIO
    {
        bool DirectoryExists(string path);

        bool FileExists(string path);

        void DeleteDirectory(string path);

        void DeleteFile(string path);

        void CreateDirectory(string path, bool flagAsNoBackup);

        string[] GetFilesInDirectory(string path);

        string[] GetFoldersInDirectory(string path);

        Stream OpenRead(string path);

        Stream OpenWrite(string path);

        Stream ReadAsset(string assetFilePath);
    }
}
