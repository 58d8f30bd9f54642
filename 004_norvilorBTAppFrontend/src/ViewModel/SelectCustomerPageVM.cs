/*
 * A view model for a customer picker page. Each time the page appears, it fetches the signed-in
 * user's customers from UserDataManager and keeps the raw list in CustomerList. It then rebuilds
 * the bound Customers collection with one CustomerListItemVM per customer. Tapping a customer
 * stores that customer's id and company on the saved user, rebuilds the list and pushes
 * SelectCustomerAreaPage for that id. A failed load goes through ShowErrorDialog, which either
 * swaps the main page for a login dialog or sets a localized ErrorMessage, and then sets IsError
 * until CloseErrorDialogCommand clears both.
 */
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.ApiConnection.Helper;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class SelectCustomerPageVM : VMBase
    {
        /// <summary>
        /// Supplied by the page and used only to push the area page after a tap.
        /// </summary>
        private INavigation navigation;
        private ObservableCollection<CustomerListItemVM> customers;
        /// <summary>
        /// Raw API result kept so LoadCustomersToView can rebuild the items after a tap without
        /// another server request.
        /// </summary>
        private List<Customer> customerList;
        private bool isError;
        private bool isBusy;
        private string errorMessage;

        public SelectCustomerPageVM(INavigation navigation)
        {
            this.navigation = navigation;
            this.Customers = new ObservableCollection<CustomerListItemVM>();
        }

        #region Properties

        public ObservableCollection<CustomerListItemVM> Customers
        {
            get
            {
                return this.customers;
            }

            set
            {
                this.customers = value;
                // Raises the change even when the same instance is assigned, unlike the guarded
                // setters below.
                OnPropertyChanged("Customers");
            }
        }

        public List<Customer> CustomerList
        {
            get
            {
                return this.customerList;
            }

            set
            {
                if (this.customerList != value)
                {
                    this.customerList = value;
                    OnPropertyChanged("CustomerList");
                }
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
                    this.OnPropertyChanged("IsError");
                }
            }
        }

        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    this.OnPropertyChanged("IsBusy");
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
                    this.OnPropertyChanged("ErrorMessage");
                }
            }
        }

        public bool IsBackButtonVisible
        {
            get
            {
                // Hidden on phones and shown on every other idiom, for example tablet or desktop.
                return (Xamarin.Forms.Device.Idiom == TargetIdiom.Phone) ? false : true;
            }
        }

        #endregion Properties

        #region Commands

        /// <summary>
        /// A new command instance is built on every get; the busy flag is set before the type test, so a
        /// tap on an item that is not a CustomerListItemVM leaves IsBusy true.
        /// </summary>
        public ICommand CustomerTappedCommand
        {
            get
            {
                return new Xamarin.Forms.Command<ItemTappedEventArgs>(async listItem =>
                {
                    IsBusy = true;

                    if (listItem.Item is CustomerListItemVM customerListItem)
                    {
                        var userData = UserDataAccess.GetUser;
                        // The static string.Equals also compares nulls, so a user with no customer
                        // yet counts as a change. Re-tapping the current customer skips the save.
                        if (!string.Equals(userData.UserModel.CustomerId, customerListItem.Customer.Id))
                        {
                            userData.UserModel.CustomerId = customerListItem.Customer.Id;
                            userData.UserModel.CustomerCaption = customerListItem.Customer.Company;
                            UserDataAccess.SaveUser();
                        }

                        // Rebuilds every list item from the cached CustomerList; no server call is
                        // made here.
                        LoadCustomersToView();
                        // Cleared before the push is awaited, so the flag is already off while the
                        // next page is shown.
                        IsBusy = false;
                        await navigation.PushAsync(new SelectCustomerAreaPage(customerListItem.Customer.Id));
                    }
                });
            }
        }

        public ICommand CloseErrorDialogCommand
        {
            get
            {
                return new Command((c) =>
                {
                    this.CloseErrorDialog();
                });
            }
        }

        #endregion Commands

        /// <summary>
        /// Called by the page on each appearance, so returning to this page reloads the customers
        /// from the server.
        /// </summary>
        public void OnAppearing()
        {
            LoadCustomers();
        }

        /// <summary>
        /// Runs without being awaited from OnAppearing. IsBusy covers the request and is reset
        /// after both the success path and the error path.
        /// </summary>
        private async void LoadCustomers()
        {
            IsBusy = true;
            var result = await UserDataManager.Instance.GetUserCustomers();

            if (result.IsSuccess)
            {
                CustomerList = result.Response.Data;
                LoadCustomersToView();
            }
            else
            {
                ShowErrorDialog(result.Error);
            }

            IsBusy = false;
        }

        private void LoadCustomersToView()
        {
            if (Customers == null)
            {
                Customers = new ObservableCollection<CustomerListItemVM>();
            }

            // Clears the existing collection in place, so the list view bound to this instance
            // receives the removals and additions.
            Customers.Clear();

            foreach (var customer in CustomerList)
            {
                Customers.Add(new CustomerListItemVM(customer));
            }

            // An extra whole-property notification after the in-place rebuild.
            OnPropertyChanged("Customers");
        }

        private void EvaluateError(string errorMessage)
        {
            // The authentication check comes first, so an error text containing both codes is
            // treated as an authentication error. In that case the root page becomes a login
            // dialog inside a NavigationPage, and ErrorMessage is left unchanged.
            if (errorMessage.Contains(ConnectionErrorCode.AuthenticationError))
            {
                Application.Current.MainPage = new NavigationPage(new LoginDialog());
            }
            else if (errorMessage.Contains(ConnectionErrorCode.ConnectionError))
            {
                ErrorMessage = ResourceLoader.Instance["LoginDialog_Error_ConnectionError"];
            }
            else
            {
                // Any other error shows the generic localized text followed by a space and the raw
                // error string.
                ErrorMessage = ResourceLoader.Instance["LoginDialog_Error_OtherError"] + " " + errorMessage;
            }
        }

        private void ShowErrorDialog(string error)
        {
            EvaluateError(error);
            // The message is set before IsError, so a dialog bound to IsError already has its text
            // when it opens.
            this.IsError = true;
        }

        private void CloseErrorDialog()
        {
            this.IsError = false;
            this.ErrorMessage = string.Empty;
        }
    }
}
