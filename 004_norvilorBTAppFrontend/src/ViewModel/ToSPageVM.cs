/*
 * Backs a terms page that shows the terms text from resources and moves on to customer selection
 * only once the user has accepted.
 */
using System.Windows.Input;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel.Base;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class ToSPageVM : VMBase
    {
        INavigation Navigation;
        public ToSPageVM(INavigation navigation)
        {
            this.Navigation = navigation;
        }
        public string ToSContent
        {
            get
            {
                // Read from the resources on every get.
                return ResourceLoader.Instance["TOSContent"];
            }
        }
        private bool isToSAccepted;
        public bool IsToSAccepted
        {
            get
            {
                return isToSAccepted;
            }
            set
            {
                // Raises a change only when the value differs.
                if (isToSAccepted != value)
                {
                    isToSAccepted = value;
                    OnPropertyChanged(nameof(IsToSAccepted));
                }
            }
        }
        public ICommand OnContinueCommand
        {
            get
            {
                return new Command(OnContinueAction);
            }
        }

        private void OnContinueAction()
        {
            // Continue does nothing while the terms are not accepted.
            if (IsToSAccepted)
            {
                Navigation.PushAsync(new SelectCustomerPage());
            }
        }

    }
}
