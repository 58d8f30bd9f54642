namespace norvilor.BTApp.Frontend.ViewModel
{
    using norvilor.BTApp.Foundation;
    using norvilor.BTApp.Frontend.Helper;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;
    using System.Windows.Input;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// ViewModel for ApplicationLoggingView
    /// </summary>
    public class ApplicationLogVM : Base.VMBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationLogVM" /> class.
        /// </summary>
        public ApplicationLogVM()
        {
            // The log is read once here; later changes to the log file only show after ClearLog
            // rebuilds the parts.
            this.PrepareLogParts();
        }

        /// <summary>
        /// Gets a value indicating whether the is back button visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is back button visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsBackButtonVisible
        {
            get
            {
                // Hidden on tablets, where the page is presumably shown beside a menu and needs no
                // back navigation.
                return !(Device.Idiom == TargetIdiom.Tablet);
            }
        }

        /// <summary>
        /// Gets the clear log.
        /// </summary>
        /// <value>The clear log.</value>
        public ICommand ClearLog
        {
            get
            {
                // A new Command is built on every get, so bindings that read the property twice
                // get two distinct instances.
                return new Command(async () =>
                {
                    bool answer = await MessageBox.ShowMessageBoxAsync(
                        ResourceLoader.Instance["ApplicationLog_DeleteInfo"],
                        ResourceLoader.Instance["ApplicationLog_DeleteMessage"],
                        ResourceLoader.Instance["Accept"],
                        ResourceLoader.Instance["Cancel"]);

                    if (answer)
                    {
                        // Reset comes before the log line so the new file starts with the clear
                        // notice; Flush writes it out before the log is read back.
                        Logging.Reset();
                        Logging.Instance.Log("Log cleared by user.", NLog.LogLevel.Info);
                        Logging.Instance.Flush();
                        // PrepareLogParts replaces the collection instead of editing it, so the
                        // property change must be raised by hand.
                        this.PrepareLogParts();
                        this.OnPropertyChanged(nameof(this.LogParts));
                    }
                });
            }
        }

        /// <summary>
        /// Gets the share log.
        /// </summary>
        /// <value>The share log.</value>
        public ICommand ShareLog
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        ShareFileRequest shareRequest = new ShareFileRequest();
                        shareRequest.Title = "permaCONNECT Logfile";
                        shareRequest.File = new ShareFile(Logging.Instance.LogFilePath);
                        // Share popovers on tablets need an anchor rectangle; the whole main page
                        // bounds are used, truncated to whole pixels.
                        shareRequest.PresentationSourceBounds = new System.Drawing.Rectangle((int)Application.Current.MainPage.Bounds.X, (int)Application.Current.MainPage.Bounds.Y, (int)Application.Current.MainPage.Bounds.Width, (int)Application.Current.MainPage.Bounds.Height);
                        await Share.RequestAsync(shareRequest);
                    }
                    catch(Exception ex)
                    {
                        // Any failure, including a missing log file, is logged and reported to the
                        // user rather than rethrown.
                        Logging.Instance.LogException(ex);
                        await MessageBox.ShowMessageBoxAsync(ResourceLoader.Instance["ApplicationLog_ShareErrorTitle"], ResourceLoader.Instance["ApplicationLogShareErrorMessage"], ResourceLoader.Instance["Ok"]);
                    }
                });
            }
        }

        /// <summary>
        /// Gets or sets the log parts.
        /// </summary>
        /// <value>The log parts.</value>
        public ObservableCollection<string> LogParts { get; set; }

        /// <summary>
        /// Chunks the specified source.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">The source.</param>
        /// <param name="chunksize">The chunksize.</param>
        /// <returns></returns>
        private IEnumerable<IEnumerable<T>> Chunk<T>(IEnumerable<T> source, int chunksize)
        {
            // Each round re-enumerates the Skip chain from the start, so cost grows with the
            // square of the chunk count; fine for split arrays but slow on long logs.
            while (source.Any())
            {
                yield return source.Take(chunksize);
                source = source.Skip(chunksize);
            }
        }

        /// <summary>
        /// Prepares the log parts.
        /// </summary>
        private void PrepareLogParts()
        {
            string log = Foundation.Logging.Instance.ReadLogInverted();

            List<string> logparts = new List<string>();

            // Splitting on spaces and regrouping 100 words per part keeps each list row short. For
            // example, 250 words give parts of 100, 100 and 50 words, each ending in a trailing
            // space.
            foreach (var chunk in Chunk(log.Split(' ').ToList(), 100))
            {
                StringBuilder lb = new StringBuilder();
                foreach (string s in chunk)
                {
                    lb.Append(s + " ");
                }

                logparts.Add(lb.ToString());
            }

            this.LogParts = new ObservableCollection<string>(logparts);
        }
    }
}
