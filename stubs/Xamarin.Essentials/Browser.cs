// Stand-in for Xamarin.Essentials' Browser and Share: nothing opens; each request is recorded for
// the one driving the app to read.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Browser
    {
        /// <summary>
        /// Every address the app asked to open, oldest first.
        /// </summary>
        public static List<Uri> OpenedUris { get; } = new List<Uri>();

        public static Task OpenAsync(string uri) => OpenAsync(new Uri(uri));

        public static Task OpenAsync(Uri uri)
        {
            OpenedUris.Add(uri);
            return Task.CompletedTask;
        }
    }

    public abstract class FileBase
    {
        protected FileBase(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public class ShareFile : FileBase
    {
        public ShareFile(string fullPath) : base(fullPath)
        {
        }
    }

    public abstract class ShareRequestBase
    {
        public string Title { get; set; }

        public Rectangle PresentationSourceBounds { get; set; }
    }

    public class ShareFileRequest : ShareRequestBase
    {
        public ShareFile File { get; set; }
    }

    public static class Share
    {
        /// <summary>
        /// Every file share the app requested, oldest first.
        /// </summary>
        public static List<ShareFileRequest> Requests { get; } = new List<ShareFileRequest>();

        public static Task RequestAsync(ShareFileRequest request)
        {
            Requests.Add(request);
            return Task.CompletedTask;
        }
    }
}
