/*
 * Boots the app and drives background synchronization. The constructor may wipe the local Lucene
 * and image stores when a stored flag asks for it, then picks the UI language, starts the logging,
 * data, image and sync services, wires event handlers and chooses the first page from the stored
 * user. Lifecycle overrides log, save data on sleep and start a picture sync on start and resume.
 * Changes to lubricators and connectivity go to a debounced OnSynchronize, which starts
 * SynchronizationManager when online or records the request until internet access returns.
 */
using System;
using System.Linq;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.Config;
using norvilor.BTApp.Foundation.DataStorage;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend.Dialogs;

namespace norvilor.BTApp.Frontend {
    public partial class App : Application
    {
        /// <summary>
        /// Filled by GetLanguage from the stored "UICulture" property; an empty value means no
        /// language has been chosen yet.
        /// </summary>
        private string preSelectedUICulture = string.Empty;
        public string AppUICulture;
        /// <summary>
        /// Parsed from the "DeleteLocalDB" property; stays false if that property is missing or is
        /// not a parsable "true"/"false" string.
        /// </summary>
        private bool forceDelete;
        /// <summary>
        /// Set when a sync was wanted but there was no internet access; OnConnectivityChanged uses
        /// it to retry once access returns.
        /// </summary>
        private bool synchronizationRequested;
        /// <summary>
        /// The last instance that attached the static event handlers, so a newly built App can
        /// detach the old instance's handlers before attaching its own.
        /// </summary>
        private static App subscribedApp;

        public static App AppInstance
        { 
            get { return (Application.Current as App); }
        }
        public event EventHandler<AppState> AppStateChanged;

        public App()
        {
            InitializeComponent();
            // Assigned before the event subscriptions below, because OnLubricatorChanged and
            // OnConnectivityChanged call this delegate.
            OnSynchronizeDebounced = Throttling.Debounce(OnSynchronize, TimeSpan.FromSeconds(3));

            //Initialize Logging
            if (!Logging.IsInitialized) { 
                Logging.Initialize($@"{Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)}/app.log");
            }

            //Handle flag for database deletion
            if (Application.Current.Properties.ContainsKey("DeleteLocalDB"))
            {
                bool.TryParse(Application.Current.Properties["DeleteLocalDB"] as string, out forceDelete);

                if (forceDelete) 
                {
                    //Delete language
                    if (Application.Current.Properties.ContainsKey("UICulture"))
                    {
                        // Clearing the stored culture makes GetLanguage fall back to the device or
                        // default language after a reset.
                        Application.Current.Properties["UICulture"] = String.Empty;
                    }
                    // Resetting the flag makes the wipe happen only once, not on every launch.
                    Application.Current.Properties["DeleteLocalDB"] = "false";
                    // The stores are wiped here, before their Initialize calls below, so they
                    // start empty.
                    LuceneDataManager.Kill(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                    ImageHandler.Kill(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                    Logging.Instance.Log("Database has been forcefully deleted");
                }
            }

			// Resolved before LuceneDataManager.Initialize because that call takes the culture.
			AppUICulture = GetLanguage();
            
            //Initialize LuceneDataManager
            if (!LuceneDataManager.IsInitialized) { 
                LuceneDataManager.Initialize(AppUICulture, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            }

            //Initialize ImageHandler
            if (!ImageHandler.IsInitialized) { 
                ImageHandler.Initialize(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            }

            //Initialize SynchronizationManager
            if (!SynchronizationManager.IsInitialized)
            {
                SynchronizationManager.Initialize();
            }
            // The handler only reacts to later culture changes, so the current culture is also
            // pushed once right after it is attached.
            ResourceLoader.Instance.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(ResourceLoader.CultureInfo))
                {
                    SynchronizationManager.SetCurrentUiCulture(ResourceLoader.Instance.CultureInfo);
                }
            };
            SynchronizationManager.SetCurrentUiCulture(ResourceLoader.Instance.CultureInfo);

            // On the first construction subscribedApp is null and this detaches a handler that was
            // never attached, which does nothing.
            SynchronizationManager.ProcessCompleted -= (subscribedApp ?? this).OnSynchronizationProcessCompleted;
            SynchronizationManager.ProcessCompleted += OnSynchronizationProcessCompleted;

            LubricatorAccess.Shared.LubricatorChanged -= (subscribedApp ?? this).OnLubricatorChanged;
            LubricatorAccess.Shared.LubricatorChanged += OnLubricatorChanged;

            Connectivity.ConnectivityChanged -= (subscribedApp ?? this).OnConnectivityChanged;
            Connectivity.ConnectivityChanged += OnConnectivityChanged;
            subscribedApp = this;

            Page page;
            norvilor.BTApp.Foundation.Models.User user = UserDataAccess.GetUser.UserModel;
            // Startup page: no user shows login; a missing customer or area shows customer
            // selection; phones get TabPage; other idioms get MainPage.
            if (user == null) 
            {
                //Einloggen
                page = new NavigationPage(new LoginDialog());
            }
            else if (user.CustomerId == null || string.IsNullOrWhiteSpace(user.CustomerCaption) || user.AreaId == null || string.IsNullOrWhiteSpace(user.AreaCaption))
            {
                //Filiale auswählen
                page = new NavigationPage(new SelectCustomerPage());
            } 
            else if (Device.Idiom == TargetIdiom.Phone)
            {
                page = new TabPage();
            } 
            else 
            { 
                //Ansonten übersichtsseite
                page = new MainPage();
            }
			page.BackgroundColor = Color.White;
            MainPage = page;
            CommunicationManager.Instance.SwitchComAdapterTo(new BluetoothAdapter());
        }

        /// <summary>
        /// Get the culture inforamtion depending on system language
        /// </summary>
        /// <returns>culture info</returns>
        public string GetLanguage() 
        {
            // Examples: device "fr" not supported with nothing stored stores and returns
            // DefaultLanguage; device "de" supported with "en" stored returns "en"; device "de"
            // supported with nothing stored stores and returns "de".
            string deviceLanguage = string.Empty;
            string defaultLanguage = string.Empty;

            if(Application.Current.Properties.ContainsKey("UICulture"))
            {
                preSelectedUICulture = Application.Current.Properties["UICulture"] as string;
            }			

			deviceLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			if (!AppSettings.Instance.SupportedLanguages.Contains(deviceLanguage))
			{
				// An unsupported device language still keeps a stored choice, and only uses the
				// default when nothing is stored.
				defaultLanguage = string.IsNullOrEmpty(preSelectedUICulture) ? AppSettings.Instance.DefaultLanguage : preSelectedUICulture;
				Application.Current.Properties["UICulture"] = defaultLanguage;
				return defaultLanguage;
			}

			if (string.IsNullOrEmpty(preSelectedUICulture))
			{
				defaultLanguage = deviceLanguage;
				Application.Current.Properties["UICulture"] = defaultLanguage;
				return defaultLanguage;
			}
			else
			{
				defaultLanguage = preSelectedUICulture;
				return defaultLanguage;
			}
        }

        /// <summary>
        /// The detailed device line is inside try because reading DeviceInfo can throw; the plain
        /// message is logged instead.
        /// </summary>
        protected override void OnStart()
        {
            try
            {
                Logging.Instance.Log($"App started on {DeviceInfo.Manufacturer} {DeviceInfo.Model} ({DeviceInfo.Idiom} {DeviceInfo.DeviceType}) running {DeviceInfo.Platform} {DeviceInfo.Version}");
            }
            catch (Exception) 
            {
                Logging.Instance.Log("App started");
            }            
            
            PerformSync();
            AppStateChanged?.Invoke(this, AppState.Start); 
        }
        protected override void OnSleep()
        {
            Logging.Instance.Log("App sleeping");

            // Data is saved and the log flushed before scanning stops and sync is suspended, so
            // nothing pending is lost if the app is not resumed.
            DataFetchModelAccess.Save();
            AppStateChanged?.Invoke(this, AppState.Sleep);
            Logging.Instance.Flush();
            CommunicationManager.Instance.ComAdapter.StopScanForLubricators();
            SynchronizationManager.OnSuspendApp();
        }

        protected override void OnResume()
        {
            Logging.Instance.Log("App resumed");
            AppStateChanged?.Invoke(this, AppState.Resume);
            // Picture sync is checked before the sync manager resumes, the same as at start.
            PerformSync();
            SynchronizationManager.OnResumeApp();
        }

        private void OnLubricatorChanged(object sender, LubricatorChangedEventArgs e)
        {
            // Only updates or deletions of the latest lubricator version trigger a sync, and not
            // those from the ZALVEVEL source; inserts never trigger one.
            if (e.ChangeType != LubricatorChangeType.Insert && e.Lubricator.IsLatest && e.Lubricator.Source != norvilor.BTApp.Foundation.Lubricator.DataSource.ZALVEVEL)
            {
                OnSynchronizeDebounced();
            }
        }

        private Action OnSynchronizeDebounced { get; }

        private void OnSynchronize()
        {
            // The debounced call may run after the user logged out, so there may be no user to
            // sync for.
            if (UserDataAccess.GetUser.UserModel == null) return; //Logged out since the change
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                // The request is being handled now, so the flag for a later connectivity retry is
                // cleared.
                synchronizationRequested = false;

                if (!SynchronizationManager.IsRunning)
                {
                    try
                    {
                        SynchronizationManager.StartSynchronization(UserDataAccess.GetUser.UserModel);
                        return;
                    }
                    catch (InvalidOperationException)
                    {
                        // can occur if synchronization was started since call to SynchronizationManager.IsRunning
                        // if that is the case call OnSynchronize again through debouncing 
                    }
                }
                // Reached when a sync is already running or the start failed. It schedules itself
                // again through the debounce, so it keeps retrying until a start succeeds.
                OnSynchronizeDebounced();
            }
            else
            {
                // There is no internet access now, so the request is kept and
                // OnConnectivityChanged replays it when access returns.
                synchronizationRequested = true;
            }
        }

        private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (synchronizationRequested && e.NetworkAccess == NetworkAccess.Internet)
            {
                OnSynchronizeDebounced();
            }
        }

        private void OnSynchronizationProcessCompleted(object sender, SynchronizationProcessCompletedEventArgs e)
        {
            // Only cancelled and failed results are logged; a successful result needs no action
            // here.
            if (e.Result.ResultType == SynchronizationResultType.Cancelled)
            {
                Logging.Instance.Log("Synchronization was cancelled.", NLog.LogLevel.Warn);
            }
            else if (e.Result.ResultType == SynchronizationResultType.Failed)
            {
                Logging.Instance.Log("Synchronization failed.", NLog.LogLevel.Error);
                Logging.Instance.LogException(e.Result.Exception.SourceException);
            }
        }

        /// <summary>
        /// Starts a full sync including pictures only when a user exists, the device is online, and
        /// the last picture retrieve is missing or more than an hour old. For example, a last
        /// retrieve at 09:00 UTC is older than the 09:30 cutoff at 10:30, so a sync starts.
        /// </summary>
        private void PerformSync()
        {
            User user = UserDataAccess.GetUser.UserModel; //Ensure a user exists
            if (user == null) return;
            // Sync settings are stored per area, so the timestamp checked below belongs to the
            // user's current area.
            SynchronizationSettings settings = SynchronizationManager.SettingsProvider.LoadSettings(user.AreaId);
            if(Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                if (!settings.LastRetrieveIncludingPicturesTimestamp.HasValue || settings.LastRetrieveIncludingPicturesTimestamp.Value < DateTime.UtcNow.AddHours(-1))
                {
                    SyncHelper.Instance.StartSyncOperation(MainPage.Navigation, true);
                }
            }
        }
    }
}
