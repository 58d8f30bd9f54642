using System.Windows.Input;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.Interfaces;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel.Base;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    /// <summary>
    /// View model of the menu (flyout) and the more page: opens the overview, customer choice,
    /// settings, FAQ and application log, and logs out.
    /// </summary>
    public class MenuPageVM : VMBase
    {
        private readonly INavigation navigation;
        private MenuItems selectedItem = MenuItems.Overview;

        /// <param name="navigation">the navigation stack the menu opens its pages on</param>
        public MenuPageVM(INavigation navigation)
        {
            this.navigation = navigation;
        }

        #region Properties

        public GridLength MenuItemMargin => new GridLength(20);

        public Color LblOverviewColor => GetColor(MenuItems.Overview);

        public Color LblCustomerColor => GetColor(MenuItems.Customer);

        public Color LblSettingsColor => GetColor(MenuItems.Settings);

        public Color LblFaqColor => GetColor(MenuItems.FAQ);

        public Color LblLogoutColor => GetColor(MenuItems.Logout);

        /// <summary>
        /// The separators between the menu options are drawn on phones (more page) only.
        /// </summary>
        public bool IsSeparatorLineVisible => Device.Idiom == TargetIdiom.Phone;

        public string VersionNumber => DependencyService.Get<IAppVersionAndBuild>()?.GetVersionNumber();

        public string BuildNumber => DependencyService.Get<IAppVersionAndBuild>()?.GetBuildNumber();

        #endregion Properties

        #region Commands

        public ICommand HomeTappedCommand => new Command(async () =>
        {
            Select(MenuItems.Overview);
            await navigation.PopToRootAsync();
        });

        public ICommand SelectCustomersTappedCommand => new Command(() => Open(MenuItems.Customer, new SelectCustomerPage()));

        public ICommand SettingsTappedCommand => new Command(() => Open(MenuItems.Settings, new SettingsPage()));

        public ICommand FAQTappedCommand => new Command(() => Open(MenuItems.FAQ, new FAQPage()));

        public ICommand LogoutTappedCommand => new Command(async () =>
        {
            Select(MenuItems.Logout);
            var user = UserDataAccess.GetUser.UserModel;
            AuthRequestResult result = await AuthenticationManager.Instance.Logout(user?.ApiKey);

            // A key the server no longer knows counts as logged out, as after a 401 during sync.
            if (result.IsSuccess || (result.Response != null && result.Response.Contains("Unauthorized")))
            {
                UserDataAccess.DeleteUser();
                Application.Current.MainPage = new NavigationPage(new LoginDialog());
            }
            else
            {
                await MessageBox.ShowMessageBoxAsync("", ResourceLoader.Instance["LoginDialog_Error_OtherError"] + " " + result.Response, ResourceLoader.Instance["Ok"]);
            }
        });

        /// <summary>
        /// The hidden way to the application log: a double tap on the build number.
        /// </summary>
        public ICommand BuildNumberDoubleTapped => new Command(() => Open(MenuItems.None, new ApplicationLog()));

        #endregion Commands

        /// <summary>
        /// A page opened from the menu replaces the one opened before it.
        /// </summary>
        private async void Open(MenuItems item, Page page)
        {
            Select(item);
            await navigation.PopToRootAsync(false);
            await navigation.PushAsync(page);
        }

        private void Select(MenuItems item)
        {
            selectedItem = item;
            OnPropertyChanged(nameof(LblOverviewColor));
            OnPropertyChanged(nameof(LblCustomerColor));
            OnPropertyChanged(nameof(LblSettingsColor));
            OnPropertyChanged(nameof(LblFaqColor));
            OnPropertyChanged(nameof(LblLogoutColor));

            // In the flyout the menu closes once an entry is chosen.
            if (Application.Current.MainPage is FlyoutPage flyoutPage)
            {
                flyoutPage.IsPresented = false;
            }
        }

        private Color GetColor(MenuItems item)
        {
            var key = item == selectedItem ? "BottomTabHighlightedBackground" : "BottomTabUnSelectedItemBackgroundColor";
            return Application.Current.Resources.TryGetValue(key, out object color) && color is Color ? (Color)color : Color.Default;
        }
    }
}
