using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Xamarin.Forms;
using norvilor.BTApp.Foundation.Interfaces;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.ApiConnection;

namespace norvilor.BTApp.Foundation.Support
{
	/// <summary>
	/// This class stores and retrieves in the application's local files folder.
	/// </summary>
	public static class ImageHandler
    {
        /// <summary>
        /// Returns the base images folder path, by Appending "images" to the given userDir.
        /// </summary>
        public static string ImageStorageFolderPath(string userDir) => Path.Combine(userDir, "images");
        /// <summary>
        /// Set once by Initialize. Null means not initialized.
        /// </summary>
        private static string basePath;

		public const string LubricatorPlaceholderImage = "Overview_tab.png"; // should stay the same! (scaling, aspect ratio)

		/// <summary>
		/// Creates the folder if needed. A second call throws.
		/// </summary>
		public static void Initialize(string userDir)
        {
            if (userDir == null) throw new ArgumentNullException(nameof(userDir));
            if (basePath != null) throw new InvalidOperationException($"{nameof(ImageHandler)} is already initialized.");

            var path = ImageStorageFolderPath(userDir);

            var io = DependencyService.Get<IIO>();
            if (!io.DirectoryExists(path))
            {
                io.CreateDirectory(path, true);
            }

            basePath = path;
        }

        public static bool IsInitialized => basePath != null;

        /// <summary>
        /// Works without Initialize and leaves basePath set.
        /// </summary>
        public static void Kill(string userDir)
        {
            var path = ImageStorageFolderPath(userDir);
            var io = DependencyService.Get<IIO>();
            if (io.DirectoryExists(path))
            {
                io.DeleteDirectory(path);
                // Cannot reset basePath in case it is referenced by running async code.
                // Simple approach: Kill only at program start when no other code is running.
            }
        }

        /// <summary>
        /// Uses the Id when present, else the app id. The Id is uppercased invariantly so
        /// differently cased ids map to one file, e.g. "ab:cd" becomes "MAC-AB:CD".
        /// </summary>
        public static string GetLubricatorImageId(Lubricator lubricator)
        {
			if (lubricator == null) throw new ArgumentNullException(nameof(lubricator));
			if (!string.IsNullOrEmpty(lubricator.Id))
			{
				return $"MAC-{lubricator.Id.ToUpperInvariant()}";
			}

			if (lubricator.ZalvevelAppId.HasValue)
			{
				return $"ZALVEVEL-{lubricator.ZalvevelAppId.Value.ToString(CultureInfo.InvariantCulture)}";
			}

			throw new NotSupportedException($"Lubricators without {nameof(Lubricator.Id)} AND {nameof(Lubricator.ZalvevelAppId)} cannot be used to store images.");
		}

		public static string GetProductFamilyImageId(int abasNum)
		{
			return $"PF-{abasNum}";
		}

        private static void EnsureInitialized()
        {
            if (basePath == null) throw new InvalidOperationException($"{nameof(ImageHandler)} must be initialized first.");
        }

        /// <summary>
        /// Escaping turns characters such as ':' or '/' into %XX so the id stays one file name,
        /// e.g. "MAC-AB:CD" becomes "MAC-AB%3ACD".
        /// </summary>
        private static string GetImagePath(string imageId) => Path.Combine(basePath, Uri.EscapeDataString(imageId));

        /// <summary>
        /// Saves image data with a given image id.
        /// </summary>
        /// <param name="imageId">Lubricator id.</param>
        /// <param name="stream">Stream with image data to save.</param>
        public static void SaveImage(string imageId, Stream stream)
        {
            EnsureInitialized();

            var io = DependencyService.Get<IIO>();

            var filename = GetImagePath(imageId);

            // The using block disposes the destination even if the copy throws.
            using (var dest = io.OpenWrite(filename))
            {
                stream.CopyTo(dest);
                dest.Flush();
            }
        }

        /// <summary>
        /// Loads image data with a lubricator id.
        /// </summary>
        /// <param name="imageId">Image id.</param>
        public static byte[] ReadImage(string imageId)
        {
            EnsureInitialized();

            var io = DependencyService.Get<IIO>();

            var filename = GetImagePath(imageId);
            using (var source = io.OpenRead(filename))
            {
                // The buffer is sized to the whole file; a read may return fewer bytes than asked.
                var buf = new byte[source.Length];
                int read = 0, count;
                while (read < buf.Length && (count = source.Read(buf, read, buf.Length - read)) > 0)
                {
                    read += count;
                }
                return buf;
            }
        }

        /// <summary>
        /// Deletes the Image from memory
        /// </summary>
        /// <param name="imageId">Image id to delete.</param>
        /// <returns>Result of deletion occurrence. True if the deletion was successful.</returns>
        public static bool DeleteImage(string imageId)
        {
            EnsureInitialized();

            var io = DependencyService.Get<IIO>();

            var filename = GetImagePath(imageId);
            if (io.FileExists(filename))
            {
                io.DeleteFile(filename);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Lookup order: the lubricator's own image, then the product family image for the
        /// broadcast drive, then the placeholder file name.
        /// </summary>
        public static string GetImageSource(Lubricator lubricator)
        {
			var io = DependencyService.Get<IIO>();

			string imagePath = GetImagePath(ImageHandler.GetLubricatorImageId(lubricator));
			if (io.FileExists(imagePath)) return imagePath;

			if (lubricator.BroadcastData?.Drive is LubricatorType lubType)
			{
				if (ZalvevelMasterData.MapProductFamilyAbasNum(lubType) is int abasNum)
				{
					imagePath = GetImagePath(ImageHandler.GetProductFamilyImageId(abasNum));
					if (io.FileExists(imagePath)) return imagePath;
				}
			}

			Debug.WriteLine($"No image found for LUB with id {lubricator.Id} and ZALVEVEL app id {lubricator.ZalvevelAppId}, using default image instead.");
			return LubricatorPlaceholderImage;
		}
    }
}
