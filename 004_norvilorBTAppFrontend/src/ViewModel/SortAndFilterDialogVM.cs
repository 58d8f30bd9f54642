/*
 * Holds the state of a sort-and-filter dialog for the lubricator list and turns it into a
 * filtered, sorted copy of that list. RefreshValue has to run first: it links the list page view
 * model, that page's original list, the navigation and the plant and area names for the current
 * user's area. The radio-button actions choose the primary filter and fill the primary picker
 * items, while the picker indexes SortBy, PrimaryFilterBy and SecondaryFilterBy hold the other
 * choices. Apply and Clear build the result through SortAndFilter, hand it to the list page on the
 * main thread, set the page's filter icon and close the modal dialog. One shared instance is
 * reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using norvilor.BTApp.Frontend.ViewModel.Base;
using norvilor.BTApp.Foundation;
using System.Windows.Input;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using static norvilor.BTApp.Foundation.Models.LubricatorAccess;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Frontend.Helper;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class SortAndFilterDialogVM : VMBase
    {
        public INavigation Navigation;
        private LubricatorListPageVM lubricatorListPageVM;
        public bool CanExecuteFilter;
        const SortCriteria DefaultSort = SortCriteria.Id;
        const PrimaryFilterOptions DefaultPrimaryFilterOption = PrimaryFilterOptions.All;
        const SecondayFilterOption DefaultSecondaryFilterOption = SecondayFilterOption.All;
        public ObservableCollection<LubricatorListItemVM> Lubricators { get; set; }
        /// <summary>
        /// Lock and backing field for Instance: the first read creates the object inside the lock,
        /// so two threads reading it at once still get one object, and later reads return that same
        /// object.
        /// </summary>
        private static readonly object singletonLock = new object();
        private static SortAndFilterDialogVM _instance = null;
        public bool IsBusy { get; set; }
        public static SortAndFilterDialogVM Instance
        {
            get
            {
                lock (singletonLock)
                {
                    if (_instance == null)
                    {
                        _instance = new SortAndFilterDialogVM();
                    }
                    return _instance;
                }
            }
        }
        /// <summary>
        /// Guards that drop a second Apply or Clear tap while the dialog is being popped; each is
        /// set back after the modal pop finishes, and RefreshValue and CloseButtonAction set both
        /// to true.
        /// </summary>
        private bool canExecuteFilterAction = false;
        private bool canExecuteClearAction = false;
        /// <summary>
        /// Picker item lists. A picker index equals the enum's integer value only because each list
        /// is filled in Enum.GetValues order, which is ascending by value, and the comparisons in
        /// SortAndFilter rely on the values running 0, 1, 2 without gaps.
        /// </summary>
        public ObservableCollection<string> SortByCriteria { get; }
        public ObservableCollection<string> SecondaryFilterOption { get; }
        private ObservableCollection<string> primaryFilterOption;
        public ObservableCollection<string> PrimaryFilterOption
        {
            get { return primaryFilterOption; }
            set
            {
                // Replacing the list also raises PrimaryFilterBy, so a view bound to the index
                // reads it again against the new items.
                primaryFilterOption = value;
                OnPropertyChanged(nameof(PrimaryFilterOption));
                OnPropertyChanged(nameof(PrimaryFilterBy));
            }
        }
        /// <summary>
        /// Plant and area names for the user's area, set in RefreshValue; the Plant and Area
        /// actions read them, so they are null until RefreshValue has run.
        /// </summary>
        public List<string> AvailablePlants { get; set; }
        public List<string> AvailableAreas { get; set; }
        /// <summary>
        /// Radio-button states for all, plant and area; each check action clears the other two, and
        /// Clear sets them back to all.
        /// </summary>
        private bool rbAll;
        public bool RbAll
        {
            get
            {
                return rbAll;
            }
            set
            {
                rbAll = value;
                OnPropertyChanged(nameof(RbAll));
            }
        }
        private bool rbPlant;
        public bool RbPlant
        {
            get
            {
                return rbPlant;
            }
            set
            {
                rbPlant = value;
                OnPropertyChanged(nameof(RbPlant));
            }
        }
        private bool rbArea;
        public bool RbArea
        {
            get
            {
                return rbArea;
            }
            set
            {
                rbArea = value;
                OnPropertyChanged(nameof(RbArea));
            }
        }
        private bool showPrimaryFilterOption;
        public bool ShowPrimaryFilterOption
        {
            get
            {
                return showPrimaryFilterOption;
            }
            set
            {
                showPrimaryFilterOption = value;
                OnPropertyChanged(nameof(ShowPrimaryFilterOption));
            }
        }
        private int primaryFilterBy;
        public int PrimaryFilterBy
        {
            get
            {
                return primaryFilterBy;
            }
            set
            {
                // A negative index such as -1 is stored as 0, so the index never goes below zero.
                primaryFilterBy = value >= 0 ? value : 0;
                OnPropertyChanged(nameof(PrimaryFilterBy));
            }
        }
        private int secondaryFilterBy;
        public int SecondaryFilterBy
        {
            get
            {
                return secondaryFilterBy;
            }
            set
            {
                secondaryFilterBy = value;
                OnPropertyChanged(nameof(SecondaryFilterBy));
            }
        }
        private int sortBy;
        public int SortBy
        {
            get
            {
                return sortBy;
            }
            set
            {
                sortBy = value;
                OnPropertyChanged(nameof(SortBy));
            }
        }
        /// <summary>
        /// Which primary filter SortAndFilter applies; set by the three check actions and reset to
        /// All by Clear. SelectedPrimaryFilter holds the name matched against each item's Area or
        /// Plant.
        /// </summary>
        public PrimaryFilterOptions ActivePrimaryFilter;
        public string SelectedPrimaryFilter { get; set; }
        /// <summary>
        /// Starts with the All radio set and an empty primary list, and fills the sort and
        /// secondary option lists from the enum descriptions; RefreshList rebuilds the same two
        /// lists later.
        /// </summary>
        public SortAndFilterDialogVM()
        {
            RbAll = true;
            // Initialize SortByCriteria
            SortByCriteria = new ObservableCollection<string>();
            foreach (var x in Enum.GetValues(typeof(SortCriteria)))
                SortByCriteria.Add(LocalizedDescriptionAttribute.GetEnumDescription((SortCriteria)x));

            // Initialize PrimaryFilterOption
            PrimaryFilterOption = new ObservableCollection<string>();

            // Initialize SecondaryFilterOption
            SecondaryFilterOption = new ObservableCollection<string>();
            foreach (var x in Enum.GetValues(typeof(SecondayFilterOption)))
                SecondaryFilterOption.Add(LocalizedDescriptionAttribute.GetEnumDescription((SecondayFilterOption)x));
        }
        /// <summary>
        /// Has to run before any command: it stores the navigation used to pop the dialog, the list
        /// page view model that receives results, and the plant and area names. It also re-enables
        /// Apply and Clear.
        /// </summary>
        public void RefreshValue(INavigation navigation, LubricatorListPageVM vm)
        {
            Navigation = navigation;
            lubricatorListPageVM = vm;
            canExecuteFilterAction = true;
            canExecuteClearAction = true;
                                Lubricators = new ObservableCollection<LubricatorListItemVM>();
                // Lubricators then holds whatever the list page's LubricatorsOriginalList returns,
                // so each Apply starts from that list and not from the page's last filtered
                // Lubricators.
                Lubricators = lubricatorListPageVM.LubricatorsOriginalList;
            // Both name lists are looked up from the area id of the stored user.
            string userAreaGuid = UserDataAccess.GetUser.UserModel.AreaId;
            AvailableAreas = Shared.GetAreas(userAreaGuid).ToList<string>();
            AvailablePlants = Shared.GetPlants(userAreaGuid).ToList<string>();

        }

        /// <summary>
        /// Rebuilds the sort and secondary option lists on the main thread, which owns the bound
        /// collections. Task.Run only queues that work through BeginInvokeOnMainThread, so the
        /// await can end before the rebuild has run.
        /// </summary>
        public async void RefreshList()
        {
            await Task.Run(() => Device.BeginInvokeOnMainThread(() =>
            {
                // The three indexes are read before the Clear calls and written back after
                // refilling, so the chosen options survive the rebuild; with SortBy 1, for
                // example, the list is emptied, refilled and SortBy is set to 1 again.
                int sortIndex = SortBy,
                    primaryFilterIndex = PrimaryFilterBy,
                    secondaryFilterIndex = SecondaryFilterBy;
                SortByCriteria.Clear();
                SecondaryFilterOption.Clear();
                // Initialize SortByCriteria
                foreach (var x in Enum.GetValues(typeof(SortCriteria)))
                    SortByCriteria.Add(LocalizedDescriptionAttribute.GetEnumDescription((SortCriteria)x));

                foreach (var x in Enum.GetValues(typeof(SecondayFilterOption)))
                    SecondaryFilterOption.Add(LocalizedDescriptionAttribute.GetEnumDescription((SecondayFilterOption)x));
                SortBy = sortIndex;
                PrimaryFilterBy = primaryFilterIndex;
                SecondaryFilterBy= secondaryFilterIndex;
            }));
        }
        #region ICommands
        /// <summary>
        /// Each command getter returns a new Command around the matching action, so a binding that
        /// reads it twice gets two objects.
        /// </summary>
        public ICommand CloseButtonCommand
        {
            get
            {
                return new Command(c => CloseButtonAction());
            }
        }

        public ICommand ApplyButtonCommand
        {
            get
            {
                return new Command(c => ApplyButtonAction());
            }
        }

        public ICommand ClearButtonCommand
        {
            get
            {
                return new Command(c => ClearButtonAction());
            }
        }
        public ICommand PlantChecked
        {
            get
            {
                return new Command(c => PlantCheckedAction());
            }
        }

        public ICommand AreaChecked
        {
            get
            {
                return new Command(c => AreaCheckedAction());
            }
        }
        public ICommand PlantAndAreaChecked
        {
            get
            {
                return new Command(c => PlantAndAreaCheckedAction());
            }
        }
        #endregion

        #region ICommandActions
        /// <summary>
        /// Switches the primary filter to plants: the plant names become the picker items, and the
        /// picker is shown only if there is at least one name.
        /// </summary>
        public void PlantCheckedAction()
        {
            RbAll = false;
            RbArea = false;
            ShowPrimaryFilterOption = AvailablePlants.Any();
            PrimaryFilterOption = new ObservableCollection<string>(AvailablePlants);
            ActivePrimaryFilter = PrimaryFilterOptions.Plant;
        }

        /// <summary>
        /// Same steps as the plant action, using the area names and the Area filter.
        /// </summary>
        public void AreaCheckedAction()
        {
            RbAll = false;
            RbPlant = false;
            ShowPrimaryFilterOption = AvailableAreas.Any();
            PrimaryFilterOption = new ObservableCollection<string>(AvailableAreas);
            ActivePrimaryFilter = PrimaryFilterOptions.Area;
        }

        /// <summary>
        /// Returns to no primary filter: hides the picker and replaces its items with an empty
        /// list.
        /// </summary>
        public void PlantAndAreaCheckedAction()
        {
            RbArea = false;
            RbPlant = false;
            ShowPrimaryFilterOption = false;
            ActivePrimaryFilter = PrimaryFilterOptions.All;
            PrimaryFilterOption = new ObservableCollection<string>();
        }
       
        /// <summary>
        /// The guard flag drops repeat taps until PopModalAsync finishes. The icon is Filter.png
        /// only when the primary filter is All, the sort is Id and the secondary filter is All; any
        /// other choice, such as sorting by last time received, gives FilterActive.png.
        /// </summary>
        public async void ApplyButtonAction()
        {
            if(canExecuteFilterAction)
            {
                canExecuteFilterAction = false;
                if (ActivePrimaryFilter.Equals(PrimaryFilterOptions.All) && SortBy== (int)SortCriteria.Id && SecondaryFilterBy == (int)SecondayFilterOption.All)
                {
                    lubricatorListPageVM.FilterImg = "Filter.png";
                }
                else
                {
                    lubricatorListPageVM.FilterImg = "FilterActive.png";
                }
                // SortAndFilterAction is async void and not awaited, so the dialog starts closing
                // while filtering may still run; the result reaches the page later through the
                // main thread.
                SortAndFilterAction();
                CanExecuteFilter = true;
                await Navigation.PopModalAsync();
                canExecuteFilterAction = true;
            }
        }

        /// <summary>
        /// Closes the dialog without touching the list and re-enables both guards.
        /// </summary>
        public async void CloseButtonAction()
        {
            CanExecuteFilter = true;
            canExecuteClearAction = true;
            canExecuteFilterAction = true;
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Resets every choice to its default, gives the page its original list and then the
        /// default ordering of it, and closes the dialog; the guard drops repeat taps until the pop
        /// finishes.
        /// </summary>
        public async void ClearButtonAction()
        {
            if(canExecuteClearAction)
            {
                canExecuteClearAction = false;
                lubricatorListPageVM.FilterImg = "Filter.png";
                OnPropertyChanged("FilterImg");
                SecondaryFilterBy = (int)SecondayFilterOption.All;
                SortBy = (int)SortCriteria.Id;
                PrimaryFilterBy = 0;
                RbAll = true;
                RbArea = false;
                RbPlant = false;
                CanExecuteFilter = true;
                canExecuteFilterAction = true;
                // The list is cleared in place and not replaced, so the PrimaryFilterOption setter
                // and its PrimaryFilterBy notification do not run here.
                if (PrimaryFilterOption.Count() > 0)
                {
                    PrimaryFilterOption.Clear();
                }
                ActivePrimaryFilter = PrimaryFilterOptions.All;
                ShowPrimaryFilterOption = false;
                // The original list is shown first; the sorted copy replaces it when the queued
                // main-thread call runs.
                lubricatorListPageVM.Lubricators = lubricatorListPageVM.LubricatorsOriginalList;
                // SortAndFilter runs synchronously here on the calling thread; with every filter
                // reset it only splits the items and orders each part by Id, uninitialized items
                // first.
                var sortedLubricators = SortAndFilter(Lubricators);
                Device.BeginInvokeOnMainThread(() =>
                {
                    lubricatorListPageVM.Lubricators = new ObservableCollection<LubricatorListItemVM>(sortedLubricators);
                });
                await Navigation.PopModalAsync();
                canExecuteClearAction = true;
            }
        }
        #endregion

       /// <summary>
       /// The filtering runs on a worker thread over a copy, as the list page refills its list on
       /// the main thread when it appears again; only the assignment to the bound list goes
       /// through the main thread.
       /// </summary>
       public async void SortAndFilterAction()
        {
            // IsBusy is a plain auto-property, so its change is announced by hand before and after
            // the work.
            IsBusy = true;
            OnPropertyChanged(nameof(IsBusy));
            var lubricators = new ObservableCollection<LubricatorListItemVM>(Lubricators);
            await Task.Run(() =>
            {
                var sortedLubricators = SortAndFilter(lubricators);
                Device.BeginInvokeOnMainThread(() =>
                {
                    lubricatorListPageVM.Lubricators = new ObservableCollection<LubricatorListItemVM>(sortedLubricators);
                });
            });
            // IsBusy goes back to false once the worker task ends, which can be before the queued
            // assignment to the page's list has run.
            IsBusy = false;
            OnPropertyChanged(nameof(IsBusy));
        }

        /// <summary>
        /// Builds one predicate from the primary and secondary choices, applies it to the
        /// uninitialized and initialized items separately, orders each part by SortBy and joins
        /// them. It reads the dialog state at call time.
        /// </summary>
        public List<LubricatorListItemVM> SortAndFilter(ObservableCollection<LubricatorListItemVM> lubricators)
        {
            // PredicateBuilder.True starts from an expression that accepts every item; each And
            // adds one condition, so with All for both filters every item passes.
            var makePredicate = PredicateBuilder.True<LubricatorListItemVM>();
            // The initialized items come last in the result.
            var initializedList = lubricators.Where(c => c.IsInitialized).ToList();
            var uninitializedList = lubricators.Where(c => !c.IsInitialized).ToList();
            switch (ActivePrimaryFilter)
            {
                case PrimaryFilterOptions.Area:
                    // A null or empty SelectedPrimaryFilter adds no condition, so choosing Area
                    // without picking a name keeps every area.
                    if (!string.IsNullOrEmpty(SelectedPrimaryFilter))
                    {
                        makePredicate = makePredicate.And(p => SelectedPrimaryFilter.Equals(p.Area));
                    }
                    break;
                case PrimaryFilterOptions.Plant:
                    if (!string.IsNullOrEmpty(SelectedPrimaryFilter))
                    {
                        makePredicate = makePredicate.And(p => SelectedPrimaryFilter.Equals(p.Plant));
                    }
                    break;
                case PrimaryFilterOptions.All:
                    break;
                default:
                    break;
            }
            switch (SecondaryFilterBy)
            {
                case (int)SecondayFilterOption.CurrentlyNotReceivable:
                    makePredicate = makePredicate.And(p => !p.IsReceiving);
                    break;
                case (int)SecondayFilterOption.CurrentlyReceivable:
                    makePredicate = makePredicate.And(p => p.IsReceiving);
                    break;
                  case (int)SecondayFilterOption.DuringLast24HoursNotReceived:
                    // The cutoff is taken from the clock each time an item is tested. Example: an
                    // item last received 30 hours ago lies before now minus 24 hours, so it passes
                    // NotReceived and fails Received; an item received exactly at the cutoff fails
                    // both.
                    makePredicate = makePredicate.And(p => p.Lubricator.TimeReceivedUtc < DateTime.UtcNow.AddHours(-24));
                    break;
                case (int)SecondayFilterOption.DuringLast24HoursReceived:
                    makePredicate = makePredicate.And(p => p.Lubricator.TimeReceivedUtc > DateTime.UtcNow.AddHours(-24));
                    break;
                case (int)SecondayFilterOption.DuringLast7DaysNotReceived:
                    makePredicate = makePredicate.And(p => p.Lubricator.TimeReceivedUtc < DateTime.UtcNow.AddDays(-7));
                    break;
                case (int)SecondayFilterOption.DuringLast7DaysReceived:
                    makePredicate = makePredicate.And(p => p.Lubricator.TimeReceivedUtc > DateTime.UtcNow.AddDays(-7));
                    break;
                case (int)SecondayFilterOption.All:
                    break;
                default:
                    break;
            }
            // Compile turns the expression into a delegate once, and both lists then use it.
            var filterPredicate = makePredicate.Compile();
            var filteredInitializedList = initializedList.Where(filterPredicate).ToList();
            var filteredUninitializedList = uninitializedList.Where(filterPredicate).ToList();
            List<LubricatorListItemVM> uninitializedLubs = new List<LubricatorListItemVM>();
            List<LubricatorListItemVM> initializedLubs = new List<LubricatorListItemVM>();
            var sortedList = new List<LubricatorListItemVM>();
            // Any SortBy value other than Id or LastTimeReceived matches no case, and the method
            // returns an empty list.
            switch (SortBy)
            {
                case (int)SortCriteria.Id:
                    uninitializedLubs = filteredUninitializedList.OrderBy(x => x.Id).ToList();
                    initializedLubs = filteredInitializedList.OrderBy(x => x.Id).ToList();
                    sortedList = uninitializedLubs.ToList<LubricatorListItemVM>();
                    sortedList.AddRange(initializedLubs);
                    break;
                case (int)SortCriteria.LastTimeReceived:
                    // Most recently received first within each part; uninitialized items still
                    // come before initialized ones.
                    uninitializedLubs = filteredUninitializedList.OrderByDescending(x => x.Lubricator.TimeReceivedUtc).ToList();
                    initializedLubs = filteredInitializedList.OrderByDescending(x => x.Lubricator.TimeReceivedUtc).ToList();
                    sortedList = uninitializedLubs.ToList<LubricatorListItemVM>();
                    sortedList.AddRange(initializedLubs);
                    break;
            }
            return sortedList;
        }
    }
}
