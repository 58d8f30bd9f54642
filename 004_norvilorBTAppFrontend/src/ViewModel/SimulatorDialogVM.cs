/*
 * Backs a simulator dialog used for testing the app without real hardware or with test data. It
 * switches CommunicationManager between the FakeAdapter singleton and a fresh BluetoothAdapter,
 * starts and stops scanning, and generates fake lubricators in batches below a fixed cap. It edits
 * the login, password and API key straight into the saved user, writes customer lookups and sync
 * results as text into StatusArea, and sets a flag requesting a local database purge. CanTestSync
 * gates TestSyncCommand: it is cleared when a sync starts and set again by the completion callback
 * or by a failed start.
 */
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend.Controls;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.Pages;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class SimulatorDialogVM : Base.VMBase
    {
        /// <summary>
        /// A batch is refused when the existing count plus the requested count reaches this value.
        /// For example, 290 existing plus 10 gives 300 and is refused, while 290 plus 9 gives 299
        /// and is accepted.
        /// </summary>
        private const int MAX_FAKE_LUBS_TO_SIM = 300;
        public INavigation Navigation;

        private bool isFakeAdapterEnabled;
        /// <summary>
        /// These initializers read the saved user once, at construction, and fall back to empty
        /// strings when no user model is stored.
        /// </summary>
        private string userName = User == null ? string.Empty : User.Login;
        private string password = User == null ? string.Empty : User.Password;
        private string zalvevelApiKey = User == null ? string.Empty : User.ApiKey;
        private string statusArea;
        private bool testSyncIncludingPictures;

        public SimulatorDialogVM(INavigation navigation)
        {
            this.Navigation = navigation;
            this.CanExecuteTap = true;
            this.IsCreateButtonEnabled = true;
            this.WithPin = true;

            // Sets the backing field, not the property, so construction only reflects the current
            // adapter and never switches it.
            this.isFakeAdapterEnabled = CommunicationManager.Instance.ComAdapter is FakeAdapter;

            // Created once, rather than on each get, so that ChangeCanExecute in CanTestSync
            // reaches the same instance the view is bound to.
            this.TestSyncCommand = new Command(TestSyncAction, () => CanTestSync);
            this.ClearSyncSettingsCommand = new Command(ClearSyncSettingsAction);
        }

        #region Properties

        public bool IsFakeAdapterEnabled
        {
            get
            {
                return this.isFakeAdapterEnabled;
            }
            set
            {
                this.isFakeAdapterEnabled = value;

                // Enabling switches adapters only when the current one is not already fake, and
                // then stops scanning. Disabling always installs a new BluetoothAdapter and starts
                // scanning, even if Bluetooth was already active.
                if (this.isFakeAdapterEnabled && !(CommunicationManager.Instance.ComAdapter is FakeAdapter))
                {
                    CommunicationManager.Instance.SwitchComAdapterTo(FakeAdapter.Instance);
                    this.EnableScanning = false;
                }
                else if (!this.isFakeAdapterEnabled)
                {
                    CommunicationManager.Instance.SwitchComAdapterTo(new BluetoothAdapter());
                    CommunicationManager.Instance.ComAdapter.StartScanForLubricators();
                }

                OnPropertyChanged("IsFakeAdapterEnabled");
            }
        }

        public bool EnableScanning
        {
            get
            {
                // No backing field; the value always reflects the current adapter's scanning
                // state.
                return CommunicationManager.Instance.ComAdapter.IsScanning;
            }
            set
            {
                if (value)
                {
                    CommunicationManager.Instance.ComAdapter.StartScanForLubricators();
                }
                else
                {
                    CommunicationManager.Instance.ComAdapter.StopScanForLubricators();
                }

                OnPropertyChanged("EnableScanning");
            }
        }

        /// <summary>
        /// These auto-properties raise no change notification; CreateLubricatorCommand raises
        /// IsBusy and IsCreateButtonEnabled itself.
        /// </summary>
        public bool IsCreateButtonEnabled
        {
            get; set;
        }

        public bool CanExecuteTap
        {
            get; set;
        }

        public bool IsBusy
        {
            get; set;
        }

        public bool WithPin
        {
            get; set;
        }

        public bool WithUnlinked
        {
            get; set;
        }

        /// <summary>
        /// Each read goes back to the saved user, so edits below change and save that stored model,
        /// or a new one while no user is saved.
        /// </summary>
        private static User User
        {
            get
            {
                return UserDataAccess.GetUser.UserModel;
            }
        }

        public string UserName
        {
            get
            {
                return this.userName;
            }

            set
            {
                if (this.userName != value)
                {
                    this.userName = value;
                    // Modifies the saved user model, or a new User when none is stored, and then
                    // persists it. UserName and Password raise no change notification.
                    var user = User ?? new User();
                    user.Login = this.userName;
                    this.UpdateUser(user);
                }
            }
        }

        public string Password
        {
            get
            {
                return this.password;
            }

            set
            {
                if (this.password != value)
                {
                    this.password = value;
                    var user = User ?? new User();
                    user.Password = this.password;
                    this.UpdateUser(user);
                }
            }
        }

        public bool IsZalvevelApiKeyAvailable
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this.ZalvevelApiKey);
            }
        }

        public bool IsStatusAreaAvailable
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this.StatusArea);
            }
        }

        public string ZalvevelApiKey
        {
            get
            {
                return this.zalvevelApiKey;
            }
            set
            {
                if (value != this.zalvevelApiKey)
                {
                    this.zalvevelApiKey = value;
                    var user = User ?? new User();
                    user.ApiKey = this.zalvevelApiKey;
                    this.UpdateUser(user);
                    // IsZalvevelApiKeyAvailable is derived from the key, so it is raised alongside
                    // it.
                    OnPropertyChanged("ZalvevelApiKey");
                    OnPropertyChanged("IsZalvevelApiKeyAvailable");
                }
            }
        }

        public string StatusArea
        {
            get
            {
                return this.statusArea;
            }
            set
            {
                if (value != this.statusArea)
                {
                    this.statusArea = value;
                    OnPropertyChanged("StatusArea");
                    // IsStatusAreaAvailable is derived from the text, so it is raised alongside
                    // it.
                    OnPropertyChanged("IsStatusAreaAvailable");
                }
            }
        }

        public bool TestSyncIncludingPictures
        {
            get
            {
                return this.testSyncIncludingPictures;
            }
            set
            {
                if (this.testSyncIncludingPictures != value)
                {
                    this.testSyncIncludingPictures = value;
                    OnPropertyChanged(nameof(TestSyncIncludingPictures));
                }
            }
        }

        #endregion Properties

        #region Commands

        public ICommand LubricatorTappedCommand
        {
            get
            {
                return new Xamarin.Forms.Command<ItemTappedEventArgs>(async listItem =>
                {
                    // Blocks further taps while the modal push is awaited. The flag is restored
                    // afterwards, including when the item is not a FakeLubricator.
                    if (this.CanExecuteTap)
                    {
                        this.CanExecuteTap = false;

                        if (listItem.Item is FakeLubricator lubricatorItem)
                        {
                            await this.Navigation.PushModalAsync(new FakeLubricatorInfoDialog(lubricatorItem));
                        }
                        this.CanExecuteTap = true;
                    }
                });
            }
        }

        /// <summary>
        /// The log file tab opens the application log page.
        /// </summary>
        public ICommand TabChangedCommand
        {
            get
            {
                return new Xamarin.Forms.Command<TabChangedEventArgs>(async e =>
                {
                    // Null-conditional access means a missing argument or tab does nothing; only
                    // the tab whose ClassId is "LogFile" navigates.
                    if (e?.SelectedTab?.ClassId == "LogFile")
                    {
                        await this.Navigation.PushModalAsync(new NavigationPage(new ApplicationLog()));
                    }
                });
            }
        }

        public ICommand CloseButtonCommand
        {
            get
            {
                return new Command((c) =>
                {
                    this.CloseButtonAction();
                });
            }
        }

        public ICommand PurgeLocalDataCommand
        {
            get
            {
                return new Command((c) =>
                {
                    this.PurgeLocalDataCommandAction();
                });
            }
        }

        public ICommand LoadUserCustomersCommand
        {
            get
            {
                return new Command((c) =>
                {
                    this.LoadUserCustomersAction();
                });
            }
        }

        public Command TestSyncCommand
        {
            get;
        }

        public ICommand ClearSyncSettingsCommand
        {
            get;
        }

        public ICommand CreateLubricatorCommand
        {
            get
            {
                return new Xamarin.Forms.Command<string>(async c =>
                {
                    // A command parameter that is not an integer is ignored, leaving the buttons
                    // untouched.
                    if (!int.TryParse(c, out int newLubToAdd))
                    {
                        return;
                    }

                    IsCreateButtonEnabled = false;
                    IsBusy = true;
                    // Notifications are raised by hand because these properties are plain
                    // auto-properties.
                    OnPropertyChanged("IsBusy");
                    OnPropertyChanged("IsCreateButtonEnabled");

                    // Generation runs on a worker thread. The over-limit alert is therefore
                    // marshalled back to the main thread.
                    await Task.Run(() =>
                    {
                        if ((FakeAdapter.Instance.FakeLubricators.Count + newLubToAdd) < MAX_FAKE_LUBS_TO_SIM)
                        {
                            for (int i = 0; i < newLubToAdd; i++)
                            {
                                try
                                {
                                    FakeAdapter.Instance.GenerateNewFakeLubricator(WithPin, WithUnlinked);
                                }
                                catch (Exception ex)
                                {
                                    // One failed lubricator is logged and the loop continues with
                                    // the rest of the batch.
                                    Logging.Instance.LogException(ex);
                                }
                            }
                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(ResourceLoader.Instance["SimulatorDialog_SimWarningTitle"],
                                    string.Format(ResourceLoader.Instance["SimulatorDialog_SimWarningInfo"], MAX_FAKE_LUBS_TO_SIM), ResourceLoader.Instance["Ok"]);
                            });
                        }
                    });

                    // Re-enabled after both a completed batch and a refused one.
                    IsCreateButtonEnabled = true;
                    OnPropertyChanged("IsCreateButtonEnabled");
                    IsBusy = false;
                    OnPropertyChanged("IsBusy");
                });
            }
        }

        #endregion Commands

        #region Methods

        public async void CloseButtonAction()
        {
            // Pops the top modal page from the dialog's navigation.
            await this.Navigation.PopModalAsync();
        }

        private async void PurgeLocalDataCommandAction()
        {
            var confirmed = await MessageBox.ShowMessageBoxAsync(ResourceLoader.Instance["DeleteDBConfirmationDialog_Title"], ResourceLoader.Instance["DeleteDBConfirmationDialog_Msg"],
                ResourceLoader.Instance["Accept"], ResourceLoader.Instance["Cancel"]);

            if (confirmed)
            {
                Logging.Instance.Log("Create and recreate database");

                // The stored value is always "True", since this branch runs only when confirmed.
                // This method records the flag and informs the user but deletes nothing itself.
                if (Application.Current.Properties.ContainsKey("DeleteLocalDB"))
                {
                    Application.Current.Properties["DeleteLocalDB"] = confirmed.ToString();
                }
                else
                {
                    Application.Current.Properties.Add("DeleteLocalDB", confirmed.ToString());
                }

                await MessageBox.ShowMessageBoxAsync(ResourceLoader.Instance["Info"], ResourceLoader.Instance["DeleteDB_UserInfo"],
                    ResourceLoader.Instance["Ok"]);
            }
        }

        private async void LoadUserCustomersAction()
        {
            var result = await UserDataManager.Instance.GetUserCustomers();

            // The API key is taken whenever the result carries one, even on failure. Assigning it
            // through the property also saves it to the user.
            if (!string.IsNullOrEmpty(result.ApiKey))
            {
                this.ZalvevelApiKey = result.ApiKey;
            }

            if (result.IsSuccess)
            {
                // Company names are joined with ", ", for example "A, B".
                StatusArea = string.Join(", ", result.Response.Data.Select(customer => customer.Company).ToList());
            }
            else
            {
                StatusArea = result.Error;
            }
        }

        private void UpdateUser(User user)
        {
            // Replaces the saved user's model and persists it immediately.
            UserDataAccess.GetUser.UserModel = user;
            UserDataAccess.SaveUser();
        }

        private void ClearSyncSettingsAction()
        {
            SynchronizationManager.SettingsProvider.ClearSettings();
        }

        private void TestSyncAction()
        {
            // Also stops a second start while a sync is still running, because CanTestSync stays
            // false until it finishes.
            if (!CanTestSync)
            {
                return;
            }
            CanTestSync = false;

            try
            {
                StatusArea = "Synchronization started";
                // The completion callback restores CanTestSync; if starting throws, the catch
                // restores it instead.
                SynchronizationManager.StartSynchronization(
                    UserDataAccess.GetUser.UserModel,
                    TestSyncIncludingPictures,
                    (result) =>
                    {
                        // The status shows the result type, a blank line, then any source
                        // exception followed by the summary.
                        StatusArea = $"Sync completed: {result.ResultType}\r\n\r\n{result.Exception?.SourceException}{result.Summary}";
                        CanTestSync = true;
                    });
            }
            catch (Exception ex)
            {
                StatusArea = $"Synchronization failed to start:\r\n{ex}";
                CanTestSync = true;
            }
        }

        /// <summary>
        /// Starts true, so the first test sync can run.
        /// </summary>
        private bool canTestSync = true;

        public bool CanTestSync
        {
            get { return canTestSync; }
            set
            {
                if (canTestSync != value)
                {
                    canTestSync = value;
                    // Tells the bound button to re-query the command's can-execute, which reads
                    // this value.
                    TestSyncCommand.ChangeCanExecute();
                    OnPropertyChanged(nameof(CanTestSync));
                }
            }
        }
        #endregion Methods

        private static object lubricatorListLock = new object();
    }
}
