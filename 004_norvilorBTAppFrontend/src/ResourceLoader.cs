/*
 * Looks up localized strings by key for a current culture and raises change notifications when
 * that culture is switched, so bound text can refresh. A lazily created shared instance takes its
 * starting culture from the running app.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace norvilor.BTApp.Frontend
{
    public class ResourceLoader : INotifyPropertyChanged
    {
        private readonly ResourceManager ResourceManager;
        private CultureInfo cultureInfo;

        public event PropertyChangedEventHandler PropertyChanged;
        public string this[string key]
        {
            get
            {
                // A key missing from the resource table yields null rather than an exception.
                return ResourceManager.GetString(key, cultureInfo);
            }
        }

        private static readonly object singletonLock = new object();
        private static ResourceLoader instance = null;
        public static ResourceLoader Instance
        {
            get
            {
                // The lock ensures only one instance is created even when several threads read
                // this property at once.
                lock (singletonLock)
                {
                    if (instance == null)
                        instance = new ResourceLoader(typeof(Resource.AppResource), CultureInfo.GetCultureInfo((Xamarin.Forms.Application.Current as App).AppUICulture));

                    return instance;
                }
            }
        }

        public ResourceLoader(Type resource, CultureInfo cultureInfo)
        {
            ResourceManager = new ResourceManager(resource);
            this.cultureInfo = cultureInfo;
        }

        public void ChangeLanguage(string language)
        {
            cultureInfo = CultureInfo.GetCultureInfo(language);
            // A null property name signals that all properties changed, so bindings on the indexer
            // re-read every key.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CultureInfo)));
        }

        public CultureInfo CultureInfo
        {
            get
            {
                return cultureInfo;
            }
        }
    }
}
