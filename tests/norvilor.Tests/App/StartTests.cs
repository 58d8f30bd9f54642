using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Pages;
using Xamarin.Forms;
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
            Assert.IsType<LoginDialog>(AppHost.Start());

            AppHost.StoreUser(loggedIn: true, withArea: false);
            AppHost.Start();
            Assert.IsType<SelectCustomerPage>(((NavigationPage)Application.Current.MainPage).RootPage);

            AppHost.StoreUser(loggedIn: true);
            AppHost.Start();
            var page = AppHost.WaitFor<LubricatorListPage>();
            Assert.IsType<TabPage>(page.Parent.Parent);
        }
    }
}
