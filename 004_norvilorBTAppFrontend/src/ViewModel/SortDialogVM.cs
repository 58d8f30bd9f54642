/*
 * Backs a sort dialog whose choices live in the persisted data-fetch model rather than in fields.
 * The constructor fills the picker with localized option names, and each change to SortBy or the
 * direction is saved at once. Sort hands the current model to the data-fetch handler and closes
 * the dialog, while StartSorting presents a given dialog and replaces the navigation and dialog
 * that Sort uses.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel.Base;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class SortDialogVM : VMBase
    {
        private SortDialog sortDialog;

        private INavigation Navigation;
        #region ConstructorList
        
        public SortDialogVM(INavigation navigation, SortDialog dialog)
        {
            Navigation = navigation;
            sortDialog = dialog;

            LoadSortPicker();            
        }
        public void StartSorting(INavigation navigation, SortDialog dialog)
        {
            this.Navigation = navigation;
            this.sortDialog = dialog;

            DialogHandler.PresentDialog(dialog, navigation);
        }
        public ObservableCollection<string> SortOption { get; set; }
        #endregion
        #region ConstructorList
        /// <summary>
        /// Reads and writes DataFetchModelAccess.Current.SortModel.SortBy directly and saves on
        /// every set; a negative index such as -1 is stored as the enum's 0 value.
        /// </summary>
        public int SortBy
        {
            get
            {                
                return Convert.ToInt32(DataFetchModelAccess.Current.SortModel.SortBy);
            }
            set
            {
                DataFetchModelAccess.Current.SortModel.SortBy = value >= 0
                    ? (SortOptions)value
                    : 0;
                DataFetchModelAccess.Save();
                OnPropertyChanged(nameof(SortBy));
            }
        }
        #endregion

        public ICommand SortButtonCommand
        {
            get
            {
                return new Command(c => Sort());
            }
        }

        #region SortBy

        /// <summary>
        /// Both radio flags are read from the stored direction once, when the object is built;
        /// later changes go through the commands below.
        /// </summary>
        private bool rbAsc = !DataFetchModelAccess.Current.SortModel.IsAscending;
        public bool RbAsc
        {
            get
            {
                return rbAsc;
            }
            set
            {
                rbAsc = value;
                OnPropertyChanged(nameof(RbAsc));
            }
        }
        private bool rbDesc = DataFetchModelAccess.Current.SortModel.IsAscending;
        public bool RbDesc
        {
            get
            {
                return rbDesc;
            }
            set
            {
                rbDesc = value;
                OnPropertyChanged(nameof(RbDesc));
            }
        }

        #endregion
        #region ICommands
        public ICommand SortByAscCommand
        {
            get
            {
                return new Command(c => SortByAsc());
            }
        }

        public ICommand SortByDescCommand
        {
            get
            {
                return new Command(c => SortByDesc());
            }
        }
        #endregion

        #region ICommandActions

        /// <summary>
        /// Clears the other radio flag, writes IsAscending into the stored model and saves it at
        /// once.
        /// </summary>
        public void SortByAsc()
        {            
            RbDesc = false;
            DataFetchModelAccess.Current.SortModel.IsAscending = !true;
            DataFetchModelAccess.Save();
        }

        /// <summary>
        /// Same steps as SortByAsc, with the opposite radio flag and stored value.
        /// </summary>
        public void SortByDesc()
        {           
            RbAsc = false;
            DataFetchModelAccess.Current.SortModel.IsAscending = !false;
            DataFetchModelAccess.Save();
        }
        #endregion

        /// <summary>
        /// Fetching uses whatever SortBy and IsAscending are stored at this moment; the dialog
        /// closes after the handler is invoked.
        /// </summary>
        public void Sort()
        {
            DataFetchHandler.Instance.InvokeDataHandler(DataFetchModelAccess.Current);
            DialogHandler.CloseDialog(sortDialog,Navigation);
        }
        private void LoadSortPicker()
        {

            SortOption = new ObservableCollection<string>();
            SortOption.Clear();
            // SortBy is read before the items exist and set again afterwards, which saves the
            // model and raises the change once the picker has items. Each item's text comes from a
            // resource key made of SortDialog_ and the enum member name.
            int sortIndex = SortBy;
            foreach (var value in Enum.GetValues(typeof(SortOptions)))
                SortOption.Add(ResourceLoader.Instance[$"SortDialog_{(SortOptions)value}"]);
            SortBy = sortIndex;
            OnPropertyChanged(nameof(SortOption));
        }
        
    }
}
