namespace norvilor.BTApp.Frontend.ViewModel
{
    using norvilor.BTApp.Foundation.Models;
    using norvilor.BTApp.Foundation.Models.DataAccess;
    using norvilor.BTApp.Frontend.ViewModel.Base;
    using Xamarin.Forms;

    /// <summary>
    /// ViewModel for CustomerAreaListItem
    /// </summary>
    public class CustomerAreaListItemVM : VMBase
    {
        private CustomerArea customerArea;

        /// <summary>
        /// Gets or Sets the customer area.
        /// </summary>
        /// <value>
        /// The customer area.
        /// </value>
        public CustomerArea CustomerArea
        {
            get
            {
                return this.customerArea;
            }
            set
            {
                // Raising IsSelected and AreaName here keeps them in step, because both are
                // derived from CustomerArea.
                if (this.customerArea != value)
                {
                    this.customerArea = value;
                    this.OnPropertyChanged(nameof(this.CustomerArea));
                    this.OnPropertyChanged(nameof(this.IsSelected));
                    this.OnPropertyChanged(nameof(this.AreaName));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get
            {
                // Compares against the user read fresh on each get; a different selected area
                // shows only after a property change for IsSelected is raised. Throws if
                // CustomerArea is null.
                return this.currentUser.AreaId == this.CustomerArea.Id;
            }
        }

        /// <summary>
        /// Gets Area name.
        /// </summary>
        /// <value>
        /// The name of the customer area.
        /// </value>
        public string AreaName
        {
            get
            {
                return this.CustomerArea.Name;
            }
        }

        /// <summary>
        /// Gets the current user.
        /// </summary>
        /// <value>
        /// The current user.
        /// </value>
        private User currentUser
        {
            get
            {
                return UserDataAccess.GetUser.UserModel;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomerAreaListItemVM" /> class.
        /// </summary>
        /// <param name="_customerArea">The _customer area.</param>
        public CustomerAreaListItemVM(CustomerArea _customerArea)
        {
            this.CustomerArea = _customerArea;
        }
    }
}
