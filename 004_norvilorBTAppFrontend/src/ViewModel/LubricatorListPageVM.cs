/*
 * Shows a list of lubricators and keeps it current. LubricatorsOriginalList is refilled from
 * LubricatorAccess by Instance_FetchData each time UpdateList runs, and Lubricators, the list the
 * page shows, is either that same instance or a sorted and filtered copy from
 * SortAndFilterDialogVM. Search typing, the sort dialog, sync results, broadcasts, newly found
 * lubricators and a 10-second timer that runs only between OnAppearing and OnDisappearing lead
 * into UpdateList; adapter events only change the status message. The search term and search-bar
 * visibility are stored in DataFetchModelAccess.Current.SearchModel and saved on each change, so
 * they outlive this instance. originalListLock guards most reads and writes of the original list.
 */
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Frontend.ViewModel.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Pages;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using System.Collections.ObjectModel;
using System.Windows.Input;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Frontend.Helper;
using System.Timers;
using norvilor.BTApp.Foundation.Interfaces;
using norvilor.BTApp.Foundation.Models.DataAccess;
using Linq = System.Linq.Enumerable;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class LubricatorListPageVM : VMBase
    {
        /// <summary>
        /// Set from a tapped item in OpenDetailUIAction just before its detail page or message is
        /// shown.
        /// </summary>
        private LubricatorListItemVM _selectedLubricator;
        /// <summary>
        /// Tap debounce time in milliseconds, used by OpenDetailUIAction to wait on a token's wait
        /// handle.
        /// </summary>
        private const int delay = 400;
        /// <summary>
        /// Guards the swap of _cancelTokenSource, because taps run on thread-pool threads and may
        /// overlap.
        /// </summary>
        private object delayLock = new Object();
        /// <summary>
        /// Taken around replacing, clearing, filling and enumerating LubricatorsOriginalList.
        /// Monitor locks are reentrant, so the nested locks in UpdateList do not block a caller
        /// that already holds this lock.
        /// </summary>
        private object originalListLock = new Object();
        private CancellationTokenSource _cancelTokenSource;

        // Fields
        private ObservableCollection<LubricatorListItemVM> _lubricatorsOriginalList;
        private ObservableCollection<LubricatorListItemVM> _lubricators;
        private string _title;
        /// <summary>
        /// Interval and auto-reset are set in the constructor; the Elapsed handler is attached only
        /// in OnAppearing.
        /// </summary>
        private System.Timers.Timer isReceivingRefreshTimer;
        private INavigation _navigation;
        private AdapterInfo adapterInfo;
        /// <summary>
        /// Replaced on each search keystroke; cancelling the old source drops the pending delayed
        /// search.
        /// </summary>
        private CancellationTokenSource _searchCancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Filled by the timer with items whose ShouldBeHidden is true; UpdateList removes them by
        /// Id and then empties it.
        /// </summary>
        private List<LubricatorListItemVM> DeleteItemList = new List<LubricatorListItemVM>();
        /// <summary>
        /// Starts as an empty User, so the first fetch compares its AreaId with the stored user's;
        /// when they differ the stored user replaces it and the search term is cleared.
        /// </summary>
        private User _currentUser;
        private string filterImg;
        private bool canExecute = true;

        /// <summary>
        /// Starts with the active icon only when a saved search term holds non-whitespace text; a
        /// missing SearchModel or blank term gives the plain icon.
        /// </summary>
        private string searchIcon = DataFetchModelAccess.Current.SearchModel != null ? !string.IsNullOrWhiteSpace(DataFetchModelAccess.Current.SearchModel.SearchTerm) ? "Search_active.png" : "Search.png" : "Search.png";
        private bool _isRefreshing;

        public Command SortCommand { get; private set; }

        // Properties
        public ObservableCollection<LubricatorListItemVM> LubricatorsOriginalList
        {
            get => _lubricatorsOriginalList;
            set
            {
                _lubricatorsOriginalList = value;
                OnPropertyChanged(nameof(LubricatorsOriginalList));
            }
        }

        public ObservableCollection<LubricatorListItemVM> Lubricators
        {
            get => _lubricators;
            set
            {
                _lubricators = value;
                OnPropertyChanged(nameof(Lubricators));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// True only on phones; tablets and other idioms get false.
        /// </summary>
        public bool IsTopBarIconsVisible
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// The setter raises change notices for the two properties derived from the adapter info,
        /// so the status banner updates.
        /// </summary>
        public AdapterInfo AdapterInfo
        {
            get => adapterInfo;
            set
            {
                adapterInfo = value;
                OnPropertyChanged(nameof(ShouldShowStatusMessage));
                OnPropertyChanged(nameof(StatusMessageText));
            }
        }
        public bool DetailsPageMenuOptionsVisible => false;
        public bool ListPageMenuOptions => true;
        /// <summary>
        /// Backed by the persisted search model; each set saves it, even when the value is
        /// unchanged.
        /// </summary>
        public bool IsSearchButtonVisible
        {
            get => DataFetchModelAccess.Current.SearchModel.IsSearchButtonVisible;
            set
            {
                DataFetchModelAccess.Current.SearchModel.IsSearchButtonVisible = value;
                DataFetchModelAccess.Save();
                OnPropertyChanged(nameof(IsSearchButtonVisible));
            }
        }

        /// <summary>
        /// Read by SortCommand's can-execute delegate; a notice is raised only when the value
        /// really changes.
        /// </summary>
        public bool CanExecute
        {
            get => canExecute;
            set
            {
                if (canExecute != value)
                {
                    canExecute = value;
                    OnPropertyChanged(nameof(CanExecute));
                }
            }
        }

        public string SearchTerm
        {
            get => DataFetchModelAccess.Current.SearchModel.SearchTerm;
            set
            {
                // Compares ignoring case, so changing "Pump" to "pump" neither saves nor searches,
                // while null to "" counts as a change. Two nulls count as equal.
                if (!(SearchTerm == null && value == null || SearchTerm != null && value != null && SearchTerm.ToLowerInvariant().Equals(value.ToLowerInvariant())))
                {
                    DataFetchModelAccess.Current.SearchModel.SearchTerm = value;
                    DataFetchModelAccess.Save();
                    // Any value other than the empty string, null included, selects the active
                    // icon.
                    if (value != string.Empty)
                    {
                        SearchIcon = "Search_active.png";
                    }
                    else
                    {
                        SearchIcon = "Search.png";
                    }
                    OnPropertyChanged(nameof(SearchTerm));
                    // Starts the debounced refresh; the term reaches the query through
                    // DataFetchModelAccess.Current, which holds this search model.
                    DoSearch();
                }
            }
        }

        public string SearchIcon
        {
            get => searchIcon;
            set
            {
                if (searchIcon != value)
                {
                    searchIcon = value;
                    OnPropertyChanged(nameof(SearchIcon));
                }
            }
        }

        /// <summary>
        /// Debounces taps: each call cancels the previous call's token and installs a new one under
        /// delayLock, then waits 400 ms. A second tap 100 ms after the first cancels the first, so
        /// only the last tap in a burst opens anything. It runs on a thread-pool thread, so the
        /// wait does not block the UI.
        /// </summary>
        private void OpenDetailUIAction(ItemTappedEventArgs listItem)
        {
            CancellationToken token;
            lock (delayLock)
            {
                if (_cancelTokenSource != null && _cancelTokenSource.IsCancellationRequested == false)
                {
                    _cancelTokenSource.Cancel();
                }
                _cancelTokenSource = new CancellationTokenSource();
                token = _cancelTokenSource.Token;
            }

            // Returns early as soon as a newer tap cancels this token, after which the check below
            // skips the item.
            token.WaitHandle.WaitOne(LubricatorListPageVM.delay);

            if (!token.IsCancellationRequested)
            {
                if (listItem.Item is LubricatorListItemVM lvm)
                {
                    _selectedLubricator = lvm;

                    // Dialogs and navigation must run on the main thread. A conflict message takes
                    // priority over an unlinked message, and both take priority over the
                    // connection check.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (lvm.IsInConflict)
                        {
                            await MessageBox.ShowMessageBoxAsync(string.Empty, ResourceLoader.Instance["Lubricator_InConflict_Message"], ResourceLoader.Instance["LoginDialog_Error_Ok"]);
                        }
                        else if (lvm.IsUnlinked)
                        {
                            await MessageBox.ShowMessageBoxAsync(string.Empty, ResourceLoader.Instance["Lubricator_Unlinked_Message"], ResourceLoader.Instance["LoginDialog_Error_Ok"]);
                        }
                        else
                        {
                            if (lvm.IsConnectionAllowed == false)
                            {
                                // A lubricator that may not be connected gets a dialog instead of
                                // its detail page.
                                DialogHandler.PresentDialog(new ConfirmUnconnectableDialog(), _navigation);
                                return;
                            }
                            await _navigation.PushAsync(new LubricatorDetailPage(lvm, _navigation));
                        }
                    });


                }
            }
        }

        /// <summary>
        /// Each read of the property builds a new command; taps are moved off the UI thread so the
        /// debounce wait can block.
        /// </summary>
        public ICommand LubricatorTappedCommand
        {
            get => new Command<ItemTappedEventArgs>(listItem =>
            Task.Run(() => OpenDetailUIAction(listItem)));
        }

        public ICommand SortAndFilterCommand
        {
            get => new Command(c =>
            {
                // The filter flag is cleared before the modal is pushed, so repeated taps cannot
                // open a second dialog; InitializeList sets it back to true.
                if (SortAndFilterDialogVM.Instance.CanExecuteFilter)
                {
                    SortAndFilterDialogVM.Instance.CanExecuteFilter = false;
                    _navigation.PushModalAsync(new SortAndFilterDialog(_navigation, this));
                }
            });
        }


        /// <summary>
        /// CanExecute is false only while PresentDialog runs; nothing happens while another dialog
        /// is being presented. The returned value is not used by SortCommand.
        /// </summary>
        private bool SortAction()
        {
            if (!DialogHandler.IsPresenting())
            {
                CanExecute = false;
                DialogHandler.PresentDialog(new SortDialog(), _navigation);
                CanExecute = true;
            }
            return true;
        }

        public ICommand SearchCommand
        {
            get => new Command(() =>
            {
                // Toggles the search bar and hides the keyboard when the bar is being hidden.
                IsSearchButtonVisible = !IsSearchButtonVisible;
                if (!IsSearchButtonVisible)
                {
                    DependencyService.Get<IForceKeyboardDismissal>().DismissKeyboard();
                }
            });
        }
        public ICommand CancelSearchOperationCommand
        {
            get => new Command(() =>
            {
                // Clearing the term through the setter saves it and starts a new search, unless it
                // was already empty or null.
                IsSearchButtonVisible = !IsSearchButtonVisible;
                SearchTerm = string.Empty;
                DependencyService.Get<IForceKeyboardDismissal>().DismissKeyboard();
            });
        }

        /// <summary>
        /// Runs the debounce on the main thread so the continuation's scheduler, taken from the
        /// current synchronization context, is the UI context.
        /// </summary>
        private void DoSearch()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await DelayedQueryForKeyboardTypingSearches();
            });
        }

        private async Task DelayedQueryForKeyboardTypingSearches()
        {
            try
            {
                // Installs a new source and cancels the old one in one atomic step. With
                // keystrokes 300 ms apart, the first delay is cancelled at 300 ms and only the
                // second reaches Search, at 1000 ms.
                Interlocked.Exchange(ref _searchCancelTokenSource, new CancellationTokenSource()).Cancel();
                // When the delay is cancelled, the continuation marked OnlyOnRanToCompletion is
                // cancelled as well, and the await throws TaskCanceledException, which is ignored
                // below.
                await Task.Delay(TimeSpan.FromMilliseconds(700), _searchCancelTokenSource.Token) // Very short delay that avoids unnecessary database lookups while the user is typing
                    .ContinueWith(task =>
                    {
                        Search();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnRanToCompletion,
                    TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logging.Instance.LogException(ex);

            }
        }

        /// <summary>
        /// Rebuilds the whole list; filtering by the term is done by the data access call inside
        /// UpdateList.
        /// </summary>
        private void Search()
        {
            UpdateList();
        }


        /// <summary>
        /// True when adapter info exists and its state is anything but Ok; with no info the message
        /// stays hidden.
        /// </summary>
        public bool ShouldShowStatusMessage => AdapterInfo != null && AdapterInfo.State != AdapterInfo.AdapterState.Ok;

        public string FilterImg
        {
            get => filterImg;
            set
            {
                filterImg = value;
                OnPropertyChanged(nameof(FilterImg));
            }
        }

        public string StatusMessageText => AdapterInfo?.Message;

        /// <summary>
        /// PullToRefresh acts only when this is already true at the time the command runs, and
        /// every path that finishes resets it to false.
        /// </summary>
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                if (_isRefreshing != value)
                {
                    _isRefreshing = value;

                    OnPropertyChanged(nameof(IsRefreshing));
                }
            }
        }

        public ICommand RefreshCommand
        {
            get => new Command(() =>
            {
                PullToRefresh();
            });
        }

        /// <summary>
        /// async void, so every failure is caught here; the error text is shown and the refresh
        /// indicator stops.
        /// </summary>
        private async void PullToRefresh()
        {
            try
            {
                if (IsRefreshing)
                {
                    // Without internet access the user is told so and the indicator is reset right
                    // away.
                    if (Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
                    {
                        // If a sync is already running, nothing is started here; IsRefreshing is
                        // reset when that sync completes.
                        if (SynchronizationManager.IsRunning == false)
                        {
                            try
                            {
                                // SyncResult resets IsRefreshing when the sync ends. An
                                // InvalidOperationException from starting means another sync
                                // started meanwhile, whose completion resets IsRefreshing.
                                SynchronizationManager.StartSynchronization(UserDataAccess.GetUser.UserModel, false, SyncResult);
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }
                    }
                    else
                    {
                        await MessageBox.ShowMessageBoxAsync("", ResourceLoader.Instance["LoginDialog_Error_ConnectionError"], ResourceLoader.Instance["Ok"]);
                        IsRefreshing = false;
                    }
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowMessageBoxAsync("", ex.Message, ResourceLoader.Instance["Ok"]);
                IsRefreshing = false;
            }
        }


        /// <summary>
        /// Cancelled and failed syncs show a message and rebuild the list; other result types only
        /// reset the indicator here.
        /// </summary>
        private async void SyncResult(SynchronizationResult syncResult)
        {
            switch (syncResult.ResultType)
            {
                case SynchronizationResultType.Cancelled:
                    await MessageBox.ShowMessageBoxAsync("", ResourceLoader.Instance["SyncCancelled"], ResourceLoader.Instance["Ok"]);
                    UpdateList();
                    break;
                case SynchronizationResultType.Failed:
                    CheckException(syncResult.Exception);
                    UpdateList();
                    break;
                default:
                    break;
            }
            IsRefreshing = false;
        }

        /// <summary>
        /// An UnauthorizedAccessException at the base of the exception chain logs the user out; any
        /// other exception only has its message shown.
        /// </summary>
        private async void CheckException(System.Runtime.ExceptionServices.ExceptionDispatchInfo exceptionInfo)
        {
            if (exceptionInfo.SourceException.GetBaseException() is UnauthorizedAccessException)
            {
                await MessageBox.ShowMessageBoxAsync("", ResourceLoader.Instance["UnAuthorizedExceptionInfo"], ResourceLoader.Instance["LoginDialog_Error_Ok"]);
                User user = UserDataAccess.GetUser.UserModel;
                var result = await AuthenticationManager.Instance.Logout(user.ApiKey);
                // The local user is deleted and the login page becomes the main page when logout
                // succeeds or the server answers "Unauthorized". In any other case the user and
                // page stay as they are.
                if (result.IsSuccess || result.Response.Contains("Unauthorized"))
                {
                    UserDataAccess.DeleteUser();
                    Application.Current.MainPage = new NavigationPage(new LoginDialog());
                }
            }
            else
            {
                await MessageBox.ShowMessageBoxAsync("", exceptionInfo.SourceException.Message, ResourceLoader.Instance["Ok"]);
            }
        }

        /// <summary>
        /// Resets the filter icon and filter gate, creates empty collections so bindings never see
        /// null, then builds the first list. Errors are logged, so the constructor does not throw.
        /// </summary>
        private void InitializeList()
        {
            FilterImg = "Filter.png";
            SortAndFilterDialogVM.Instance.CanExecuteFilter = true;
            Lubricators = new ObservableCollection<LubricatorListItemVM>();
            lock (originalListLock)
            {
                LubricatorsOriginalList = new ObservableCollection<LubricatorListItemVM>();
            }
            try
            {
                UpdateList();
            }
            catch (Exception ex)
            {
                Logging.Instance.LogException(ex);
            }
        }



        /// <summary>
        /// Subscribes to shared communication, data-fetch and sync events. The timer is created
        /// here, but no tick handler is attached until OnAppearing.
        /// </summary>
        public LubricatorListPageVM(INavigation navigation)
        {
            _navigation = navigation;
            _currentUser = new User();
            InitializeList();
            isReceivingRefreshTimer = new System.Timers.Timer();
            isReceivingRefreshTimer.Interval = 10000;
            isReceivingRefreshTimer.AutoReset = true;

            CommunicationManager.Instance.NewLubricatorDiscovered += NewLubricatorDiscoveredEventHandler;
            CommunicationManager.Instance.ComAdapterChanged += Instance_ComAdapterChanged;
            CommunicationManager.Instance.AdapterStatusChanged += Instance_AdapterStatusChanged;
            CommunicationManager.Instance.LubricatorBroadcastReceived += Instance_LubricatorBroadcastReceived;
            DataFetchHandler.Instance.FetchData += Instance_FetchData;
            SynchronizationManager.ProcessCompleted += SynchronizationManager_ProcessCompleted;

            // Sorting is allowed only while CanExecute is true.
            SortCommand = new Command(() => SortAction(), () => CanExecute);
        }

        /// <summary>
        /// The list is rebuilt only when the sync moved data: 0 retrieved and 0 sent skips it,
        /// while 3 retrieved and 0 sent rebuilds.
        /// </summary>
        private void SynchronizationManager_ProcessCompleted(object sender, SynchronizationProcessCompletedEventArgs e)
        {
            // Any sync that ends also ends a pull to refresh that found it running.
            IsRefreshing = false;
            if (e.Result.Summary.RetrievedCount > 0 || e.Result.Summary.SentCount > 0)
            {
                UpdateList();
            }
        }

        /// <summary>
        /// Clears and refills the existing original collection in place rather than replacing it,
        /// so when Lubricators refers to the same instance, the page sees these changes directly.
        /// </summary>
        private void Instance_FetchData(object sender, DataFetchModel e)
        {
            lock (originalListLock)
            {
                if (_currentUser.AreaId != UserDataAccess.GetUser.UserModel.AreaId)
                {
                    _currentUser = UserDataAccess.GetUser.UserModel;
                    // The user has changed page. Clear out any existing search terms that may be problematic.
                    SearchTerm = string.Empty;
                }

                // The fetch model carries the search and filter settings, and the user scopes the
                // query by area.
                Lubricator[] lubricators = LubricatorAccess.Shared.GetAll(e, _currentUser);
                LubricatorsOriginalList.Clear();
                // When nothing is returned, the original list stays empty after the clear.
                if (Linq.Count(lubricators) > 0)
                {
                    foreach (Lubricator lubricator in lubricators)
                    {
                        LubricatorListItemVM listItemVM = new LubricatorListItemVM(lubricator);
                        // Items whose ShouldBeHidden is true are left out; a new view model is
                        // created for each item that is added.
                        if (!listItemVM.ShouldBeHidden)
                        LubricatorsOriginalList.Add(new LubricatorListItemVM(lubricator));
                    }
                }
            }
        }


        private void Instance_AdapterStatusChanged(object sender, AdapterInfo e)
        {
            // UI thread
            AdapterInfo = e;
        }

        private void Instance_ComAdapterChanged(object sender, Foundation.ICommunication e)
        {
            // UI thread
            AdapterInfo = e.CurrentAdapterInfo;
        }

        private void Instance_LubricatorBroadcastReceived(object sender, LubricatorBroadcastData e)
        {
            // Fetches the broadcasting lubricator by id from local data; this handler adds to the
            // list without taking originalListLock.
            Lubricator lubricator = LubricatorAccess.Shared.Get(e.LubricatorId);
            // Adds an item only when none with the same id is in the list, so repeated broadcasts
            // do not duplicate rows, and only while no search is set, so the search's rows stay.
            if (LubricatorsOriginalList.Any(item => item.Id == lubricator.Id) == false && string.IsNullOrWhiteSpace(SearchTerm))
            {
                _lubricatorsOriginalList.Add(new LubricatorListItemVM(lubricator));
            }
            if (lubricator.InConflict == false)
            {
                // The list is rebuilt only when the lubricator is not in conflict and the sort is
                // by time received.
                if (SortAndFilterDialogVM.Instance.SortBy != (int)SortCriteria.Id || SortAndFilterDialogVM.Instance.SecondaryFilterBy != (int)SecondayFilterOption.All)
                {
                    if (SortAndFilterDialogVM.Instance.SortBy.Equals((int)SortCriteria.LastTimeReceived))
                    {
                        // Could optimize this so that we only Update the list
                        // when the relevant list item changes.

                        // We DO NOT use the search terms when recreating the list, we recreate the whole list with all internal variables.
                        UpdateList();
                    }
                }
            }

        }

        /// <summary>
        /// Timer ticks arrive on a thread-pool thread, so the work is moved to the main thread.
        /// Each tick restarts the scan, refreshes signal and receiving state, and queues hidden
        /// items for removal.
        /// </summary>
        private void IsReceivingRefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                CommunicationManager.Instance.ComAdapter.StartScanForLubricators();
                lock (originalListLock)
                {
                    foreach (LubricatorListItemVM item in LubricatorsOriginalList)
                    {
                        item.RefreshProperty(nameof(item.LubricatorBroadcastData), nameof(item.SignalStrength), nameof(item.IsReceiving));
                        if (item.ShouldBeHidden)
                            DeleteItemList.Add(item);
                    }
                }
                // A rebuild is needed when a secondary filter may depend on receiving state, or
                // when hidden items are queued for removal.
                if (SortAndFilterDialogVM.Instance.SecondaryFilterBy != (int)SecondayFilterOption.All || DeleteItemList.Count > 0)
                {
                    // We DO NOT use the search terms when recreating the list, we recreate the whole list with all internal variables.
                    UpdateList();
                }
            });
        }

        /// <summary>
        /// Adds the discovered lubricator, refreshes location and connection properties on every
        /// item, then rebuilds. The rebuild runs while originalListLock is held, and reentrancy
        /// lets UpdateList take it again.
        /// </summary>
        private void NewLubricatorDiscoveredEventHandler(object sender, Lubricator lubricator)
        {
            try
            {
                // Really weird thing happening when Device.BeginInvokeOnMainThread does not work
                Device.BeginInvokeOnMainThread(() =>
                {
                    lock (originalListLock)
                    {
                        LubricatorsOriginalList.Add(new LubricatorListItemVM(lubricator));
                        foreach (LubricatorListItemVM item in LubricatorsOriginalList)
                        {
                            item.RefreshProperty(nameof(item.Area), nameof(item.Plant), nameof(item.Point), nameof(item.IsAreaVisible), nameof(item.IsPlantVisible), nameof(item.ConnectionState));
                        }
                        // We DO NOT use the search terms when recreating the list, we recreate the whole list with all internal variables.
                        UpdateList();
                    }
                });
            }
            catch (Exception e)
            {
                // Only errors thrown while scheduling are logged here; errors inside the
                // main-thread callback do not reach this catch.
                Logging.Instance.LogException(e);

            }
        }

        /// <summary>
        /// Raises a change notice for each name given; no names means no notices.
        /// </summary>
        public void RefreshProperty(params string[] propertyNames)
        {
            foreach (var item in propertyNames)
            {
                OnPropertyChanged(item);
            }
        }


        /// <summary>
        /// Refetches the original list, removes queued hidden items, then picks what the page
        /// shows. With SortBy Id and both filters set to All, Lubricators is the same object as the
        /// original list. Otherwise it is a new sorted snapshot that later in-place changes reach
        /// only at the next UpdateList.
        /// </summary>
        public void UpdateList()
        {
            Instance_FetchData(this, DataFetchModelAccess.Current);
            foreach (LubricatorListItemVM vm in DeleteItemList)
            {
                lock (originalListLock)
                {
                    // Matches by Id because the refetch above has just created new item instances,
                    // so matching the queued references would find nothing.
                    var lv = LubricatorsOriginalList.FirstOrDefault(l => l.Id == vm.Id);
                    if (lv != null)
                        LubricatorsOriginalList.Remove(lv);
                }
            }
            // Cleared after each rebuild, so an item is queued again only if a later tick still
            // finds it hidden.
            DeleteItemList.Clear();
            if (SortAndFilterDialogVM.Instance.SecondaryFilterBy != (int)SecondayFilterOption.All || SortAndFilterDialogVM.Instance.ActivePrimaryFilter != PrimaryFilterOptions.All || SortAndFilterDialogVM.Instance.SortBy != (int)SortCriteria.Id)
            {
                lock (originalListLock)
                {
                    Lubricators = new ObservableCollection<LubricatorListItemVM>(SortAndFilterDialogVM.Instance.SortAndFilter(LubricatorsOriginalList));
                }
            }
            else
            {
                lock (originalListLock)
                {
                    Lubricators = LubricatorsOriginalList;
                }
            }
        }

        // Actions
        internal void OnAppearing()
        {
            // Scanning restarts and the list is rebuilt each time the page appears. The handler is
            // removed before it is added, so repeated appearances never attach it twice.
            CommunicationManager.Instance.ComAdapter.StartScanForLubricators();
            UpdateList();
            isReceivingRefreshTimer.Elapsed -= IsReceivingRefreshTimer_Elapsed;
            isReceivingRefreshTimer.Elapsed += IsReceivingRefreshTimer_Elapsed;
            isReceivingRefreshTimer.Start();
        }

        internal void OnDisappearing()
        {
            // Stops the periodic refresh; scanning started by OnAppearing is not stopped here.
            isReceivingRefreshTimer.Elapsed -= IsReceivingRefreshTimer_Elapsed;
            isReceivingRefreshTimer.Stop();
        }
    }
}
