/*
 * Checks which first page the app shows for each stored user state, and that a tablet start shows
 * the menu beside the overview. Each test starts the app once, then stores a user state and starts
 * it again so that start-up reads that state.
 */
using System;
using norvilor.BTApp.Frontend;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace norvilor.Tests.App
{
    /// <summary>
    /// The first page follows the stored user state.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void FirstPageFollowsStoredUser()
        {
            AppHost.Start();

            AppHost.StoreUser(loggedIn: false);
            // With no user stored, Start returns the login dialog itself as the current page.
            Assert.IsType<LoginDialog>(AppHost.Start());

            AppHost.StoreUser(loggedIn: true, withArea: false);
            AppHost.Start();
            // Logged in without customer and area, the main page is a navigation page whose root
            // is the customer selection.
            Assert.IsType<SelectCustomerPage>(((NavigationPage)Application.Current.MainPage).RootPage);

            AppHost.StoreUser(loggedIn: true);
            AppHost.Start();
            // With customer and area chosen, the overview appears only after more of the UI queue
            // has run, so the test waits for it; its grandparent is the tab page.
            var page = AppHost.WaitFor<LubricatorListPage>();
            Assert.IsType<TabPage>(page.Parent.Parent);
        }

        [Fact]
        public void TabletStartShowsMenuBesideOverview()
        {
            AppHost.Start();
            AppHost.StoreUser(loggedIn: true);
            // Set before the start that reads it, and cleared in the finally block so that later
            // tests start as a phone.
            Environment.SetEnvironmentVariable("ANDROID_IDIOM", "Tablet");
            try
            {
                AppHost.Start();
                // under the synchronization dialog a start may show
                var main = Assert.IsType<MainPage>(Application.Current.MainPage);
                Assert.Contains(ResourceLoader.Instance["MenuPageList_Settings"], Screen.VisibleTexts(main));
                ((MenuPageVM)main.Flyout.BindingContext).SettingsTappedCommand.Execute(null);
                // The flyout's settings command must bring the settings page into the detail
                // navigation within the timeout.
                Assert.True(Screen.RunUntil(() => ((NavigationPage)main.Detail).CurrentPage is SettingsPage, AppHost.Timeout));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ANDROID_IDIOM", null);
            }
        }
    }
}
