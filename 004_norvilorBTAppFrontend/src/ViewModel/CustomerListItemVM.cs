namespace norvilor.BTApp.Frontend.ViewModel
{
    using norvilor.BTApp.Foundation.Models;
    using norvilor.BTApp.Foundation.Models.DataAccess;
    using norvilor.BTApp.Frontend.ViewModel.Base;
    using System;
    using Xamarin.Forms;

    /// <summary>
    /// ViewModel for CustomerListItem
    /// </summary>
    public class CustomerListItemVM : VMBase
    {
        private Customer customer;

        /// <summary>
        /// Gets or sets the customer.
        /// </summary>
        /// <value>The customer.</value>
        public Customer Customer
        {
            get
            {
                return this.customer;
            }
            set
            {
                // Same pattern as the area item: derived IsSelected and CustomerName are raised
                // along with Customer.
                if (this.customer != value)
                {
                    this.customer = value;
                    this.OnPropertyChanged(nameof(this.Customer));
                    this.OnPropertyChanged(nameof(this.IsSelected));
                    this.OnPropertyChanged(nameof(this.CustomerName));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get
            {
                // string.Equals with two strings is an ordinal, case-sensitive compare; two nulls
                // count as equal, so a user with no customer matches a customer with no id.
                return string.Equals(this.currentUser.CustomerId, this.Customer.Id);
            }
        }

        /// <summary>
        /// Gets the name of the customer.
        /// </summary>
        /// <value>The name of the customer.</value>
        public string CustomerName
        {
            get
            {
                return this.Customer.Company;
            }
        }

        /// <summary>
        /// Gets the current user.
        /// </summary>
        /// <value>The current user.</value>
        private User currentUser
        {
            get
            {
                return UserDataAccess.GetUser.UserModel;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomerListItemVM"/> class.
        /// </summary>
        public CustomerListItemVM(Customer customer)
        {
            this.Customer = customer;
        }
    }
}
