using System.Collections.ObjectModel;
using System.Windows.Input;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.ApiConnection.Helper;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel.Base;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    /// <summary>
    /// View model for the area picker of one customer; the chosen area is stored on the saved user
    /// and the main screen follows.
    /// </summary>
    public class SelectCustomerAreaPageVM : VMBase
    {
        private readonly string customerId;
        private ObservableCollection<CustomerAreaListItemVM> customerAreas;
        private bool isError;
        private bool isBusy;
        private string errorMessage;

        /// <param name="navigation">unused: choosing an area replaces the whole main page</param>
        public SelectCustomerAreaPageVM(string customerId, INavigation navigation)
        {
            this.customerId = customerId;
            // Starts empty, so the list binding has a collection before the first load.
            this.CustomerAreas = new ObservableCollection<CustomerAreaListItemVM>();
        }

        #region Properties

        public ObservableCollection<CustomerAreaListItemVM> CustomerAreas
        {
            get
            {
                return this.customerAreas;
            }

            set
            {
                // Raises a change even when the same collection is assigned again.
                this.customerAreas = value;
                OnPropertyChanged(nameof(CustomerAreas));
            }
        }

        public bool IsError
        {
            get
            {
                return this.isError;
            }

            set
            {
                if (this.isError != value)
                {
                    this.isError = value;
                    OnPropertyChanged(nameof(IsError));
                }
            }
        }

        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }

            set
            {
                if (this.isBusy != value)
                {
                    this.isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }

        public string ErrorMessage
        {
            get
            {
                return this.errorMessage;
            }

            set
            {
                if (this.errorMessage != value)
                {
                    this.errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        #endregion Properties

        #region Commands

        /// <summary>
        /// Stores the tapped area and shows the main screen: tabs on phones, the menu page
        /// otherwise.
        /// </summary>
        public ICommand AreaTappedCommand
        {
            get
            {
                return new Xamarin.Forms.Command<ItemTappedEventArgs>(listItem =>
                {
                    // Items that are not area entries are ignored.
                    if (listItem.Item is CustomerAreaListItemVM areaItem)
                    {
                        var userData = UserDataAccess.GetUser;
                        // UserModel must exist here. The area id and caption are stored together
                        // and saved before the main page is replaced.
                        userData.UserModel.AreaId = areaItem.CustomerArea.Id;
                        userData.UserModel.AreaCaption = areaItem.CustomerArea.Name;
                        UserDataAccess.SaveUser();

                        // Any idiom other than Phone, tablet and desktop included, gets MainPage.
                        Page page = Device.Idiom == TargetIdiom.Phone ? (Page)new TabPage() : new MainPage();
                        page.BackgroundColor = Color.White;
                        // Replacing MainPage drops this navigation stack, so there is no way back
                        // to the area picker.
                        Application.Current.MainPage = page;
                    }
                });
            }
        }

        public ICommand CloseErrorDialogCommand
        {
            get
            {
                return new Command(() =>
                {
                    this.IsError = false;
                    this.ErrorMessage = string.Empty;
                });
            }
        }

        #endregion Commands

        /// <summary>
        /// The areas are fetched again each time the page appears.
        /// </summary>
        public void OnAppearing()
        {
            // Each appearance starts a new fetch; this returns before the areas arrive.
            LoadAreas();
        }

        private async void LoadAreas()
        {
            // IsBusy covers the fetch, because OnAppearing does not wait for it.
            IsBusy = true;
            var result = await UserDataManager.Instance.GetCustomerArea(customerId);

            if (result.IsSuccess)
            {
                // The list is cleared only on success, so a failed reload keeps the areas shown
                // before.
                CustomerAreas.Clear();
                foreach (var area in result.Response.Data)
                {
                    CustomerAreas.Add(new CustomerAreaListItemVM(area));
                }
            }
            else
            {
                ShowErrorDialog(result.Error);
            }

            // Cleared after either outcome. After an authentication error the page has already
            // been replaced.
            IsBusy = false;
        }

        /// <summary>
        /// Same evaluation as on the customer page: a 401 goes back to the login.
        /// </summary>
        private void ShowErrorDialog(string error)
        {
            // Errors are matched by substring. A null error reaches the last branch: the
            // other-error text followed by a space.
            if (error != null && error.Contains(ConnectionErrorCode.AuthenticationError))
            {
                Application.Current.MainPage = new NavigationPage(new LoginDialog());
                // No error dialog is shown, because this page is no longer displayed.
                return;
            }
            else if (error != null && error.Contains(ConnectionErrorCode.ConnectionError))
            {
                ErrorMessage = ResourceLoader.Instance["LoginDialog_Error_ConnectionError"];
            }
            else
            {
                ErrorMessage = ResourceLoader.Instance["LoginDialog_Error_OtherError"] + " " + error;
            }
            // Set after ErrorMessage, so the dialog opens with its text already in place.
            IsError = true;
        }
    }
}
