/*
 * Holds app-wide settings behind a lazily created singleton that is guarded by a lock. The
 * supported languages start as English and German, and the first entry is used as the default
 * language.
 */
using Xamarin.Essentials;

namespace norvilor.BTApp.Frontend.Config
{
    public class AppSettings
    {
        private static readonly object singletonLock = new object();
        private static AppSettings instance;

        public string[] SupportedLanguages { get; set; }

        /// <summary>
        /// Reads index 0, so an empty SupportedLanguages array throws IndexOutOfRangeException
        /// here, and a null one throws NullReferenceException.
        /// </summary>
        public string DefaultLanguage { get => SupportedLanguages[0]; }

        public static AppSettings Instance
        {
            get
            {
                // Holding the lock around the null check means concurrent first reads create only
                // one instance.
                lock (singletonLock)
                {
                    if (instance==null)
                        instance = new AppSettings();
                    return instance;
                }
            }
        }

        public AppSettings()
        {
            SupportedLanguages = new string[] {"en", "de"};
        }
    }
}
