using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth;
using Android.Support.Design.Internal;
using Android.Widget;
using MyApp.Droid.Renderers;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.DataStorage;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend;
using norvilor.BTApp.Frontend.Controls;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace norvilor.Tests.App
{
    /// <summary>
    /// The jobs of the main screen: the simulator, the lubricators found nearby, the tab bar look
    /// and the stored lubricators after a restart.
    /// </summary>
    public class AppJobTests
    {
        [Fact]
        public void SimulatorCreatesChangesAndDeletesLubricators()
        {
            var list = StartWithCompleteUser();
            var simulator = OpenSimulator(list);
            var simulatorVM = (SimulatorDialogVM)simulator.BindingContext;
            // Turning the switch in the view model must swap CommunicationManager's adapter, which
            // the assert checks before any fake lubricator is made.
            simulatorVM.IsFakeAdapterEnabled = true;
            Assert.IsType<FakeAdapter>(CommunicationManager.Instance.ComAdapter);

            // ToList copies the fakes present now, so Except below yields exactly the ones the
            // Create click added.
            var before = FakeAdapter.Instance.FakeLubricators.ToList();
            simulator.FindByName<Entry>("CreateTimes").Text = "2";
            simulator.FindByName<Button>("Create").SendClicked();
            // The wait also needs the create button enabled again, so the next steps do not run
            // while creation is still going on.
            Assert.True(Screen.RunUntil(() => FakeAdapter.Instance.FakeLubricators.Count == before.Count + 2 && simulatorVM.IsCreateButtonEnabled, AppHost.Timeout));
            var created = FakeAdapter.Instance.FakeLubricators.Except(before).ToList();

            simulatorVM.CloseButtonCommand.Execute(null);
            var listVM = (LubricatorListPageVM)AppHost.WaitFor<LubricatorListPage>().BindingContext;
            // Closing the simulator returns to the list page, where every created fake must appear
            // by Id.
            Assert.True(Screen.RunUntil(() => created.All(f => listVM.Lubricators.Any(item => item.Id == f.Id)), AppHost.Timeout));

            var changed = created[0];
            // The simulator is opened again from the list page, as the earlier one was closed.
            var info = TapFakeLubricator(OpenSimulator(list), changed);
            // 40 is a run time the simulator never makes.
            Descendants(info).OfType<Entry>().Single(e => e.Keyboard == Keyboard.Numeric).Text = "40";
            ((FakeLubricatorInfoDialogVM)info.BindingContext).SaveCommand.Execute(null);
            AppHost.WaitFor<SimulatorDialog>();
            Assert.Equal(40, FakeLubricatorAccess.Shared.GetAll().Single(f => f.Id == changed.Id).BroadcastData.RunTimeValue);

            var deleted = created[1];
            // Saving returned to the simulator, so the dialog is taken from Screen.CurrentPage
            // rather than from the old reference.
            info = TapFakeLubricator((SimulatorDialog)Screen.CurrentPage, deleted);
            // The answer is set before DeleteCommand runs, so it is in place when the delete asks
            // for a choice.
            Screen.AnswerNext(ResourceLoader.Instance["Delete"]);
            ((FakeLubricatorInfoDialogVM)info.BindingContext).DeleteCommand.Execute(null);
            var texts = Screen.VisibleTexts(AppHost.WaitFor<SimulatorDialog>());
            Assert.Contains(changed.Id, texts);
            Assert.DoesNotContain(deleted.Id, texts);
            Assert.DoesNotContain(FakeLubricatorAccess.Shared.GetAll(), f => f.Id == deleted.Id);

            // Every tab button hidden, the log's first, then a spacer beside them: a button shown
            // again still opens its tab.
            simulator = (SimulatorDialog)Screen.CurrentPage;
            var tabButtons = Descendants(simulator).OfType<TabButton>().ToList();
            // Reversing hides the buttons from last to first, so the first button is hidden last.
            Enumerable.Reverse(tabButtons).ToList().ForEach(b => b.IsVisible = false);
            ((TabButtonCollection)tabButtons[0].Parent).Children.Add(new BoxView());
            // Only the third button is shown again; tapping it must still make the view named
            // ZALVEVEL visible.
            tabButtons[2].IsVisible = true;
            tabButtons[2].GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(tabButtons[2]);
            Assert.True(simulator.FindByName<View>("ZALVEVEL").IsVisible);

            // Logged out meanwhile: the user name typed there is kept as a new stored user.
            UserDataAccess.DeleteUser();
            try
            {
                Descendants(simulator).OfType<Entry>().Single(e => e.Placeholder == ResourceLoader.Instance["SimulatorWindow_Txt_Username"]).Text = "service";
                Assert.Equal("service", UserDataAccess.GetUser.UserModel?.Login);
            }
            finally
            {
                // In finally, so a logged-in user is stored again even when the assert above
                // fails, and later facts start from a complete user.
                AppHost.StoreUser(loggedIn: true);
            }
        }

        [Fact]
        public void PlayedLubricatorsAreListedWithStatusAndSignal()
        {
            BluetoothDeviceStandIn.Enabled = true;
            BluetoothDeviceStandIn.Load();
            var listVM = (LubricatorListPageVM)StartWithCompleteUser().BindingContext;

            // Address, configured text, status image and signal image, as lubricators.json plays them.
            var expected = new[]
            {
                ("C4:7F:51:0A:10:01", ResourceLoader.Instance["Lubricator_Configured"], "OK.png", "Signal_medium.png"),
                ("C4:7F:51:0A:10:02", ResourceLoader.Instance["Lubricator_Configured"], "Attention.png", "Signal_poor.png"),
                ("C4:7F:51:0A:10:03", ResourceLoader.Instance["LubricatorList_Unconfigured"], "OFF.png", "Signal_medium.png"),
            };
            // Ids are made comparable to the expected addresses: "c4-7f-51-0a-10-01" becomes
            // "C4:7F:51:0A:10:01". Other lubricators are dropped and the rest ordered by address,
            // matching the order of expected.
            Func<(string, string, string, string)[]> shown = () => listVM.Lubricators
                .Select(i => (i.Id?.Replace('-', ':').ToUpperInvariant(), i.LubricatorConfigureStatus, i.LubricatorCurrentStatus, i.SignalStrength))
                .Where(i => expected.Any(e => e.Item1 == i.Item1)).OrderBy(i => i.Item1).ToArray();

            // On failure the message lists what was shown, joined by " | ".
            Assert.True(Screen.RunUntil(() => shown().SequenceEqual(expected), AppHost.Timeout), string.Join(" | ", shown()));
            // the scan needs the location permission, which the start asked the user for
            Assert.Contains(Android.Manifest.Permission.AccessFineLocation, Android.App.Activity.RequestedPermissions);
        }

        [Fact]
        public void TabBarHidesLabelsAndPadsItems()
        {
            // Two levels up from the list page; the cast throws if the tab page is not there.
            var tabs = (TabPage)StartWithCompleteUser().Parent.Parent;

            var bar = Screen.GetRenderer(tabs);

            Assert.IsType<MyTabbedPageRenderer>(bar);
            // Views flattens the renderer's native tree, so the item views and labels are found at
            // any depth; the asserts expect exactly two of each.
            var views = Views(bar).ToList();
            // 9 dp at the stand-in's density 2.
            Assert.Equal(new[] { 18, 18 }, views.OfType<BottomNavigationItemView>().Select(i => i.PaddingTop));
            var transparent = Android.Graphics.Color.Transparent.ToArgb();
            // A transparent text colour on both labels is how the test checks that the labels are
            // hidden.
            Assert.Equal(new[] { transparent, transparent }, views.OfType<TextView>().Select(t => t.CurrentTextColor));
        }

        [Fact]
        public void StoredLubricatorIsListedAfterRestart()
        {
            StartWithCompleteUser();
            // Offline, so the lubricator can only come back from the app's own storage.
            Connectivity.NetworkAccess = NetworkAccess.None;
            try
            {
                // A fresh id per run, so the text waited for below cannot come from a lubricator
                // left over from another run.
                var id = "restart-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                LubricatorAccess.Shared.InsertOrReplace(new Lubricator
                {
                    UId = Guid.NewGuid().ToString(),
                    Id = id,
                    CustomerAreaId = UserDataAccess.GetUser.UserModel.AreaId,
                    IsLatest = true,
                    Source = Lubricator.DataSource.Broadcast,
                    TimeReceivedUtc = DateTime.UtcNow,
                    BroadcastData = new LubricatorBroadcastData { LubricatorId = id, Drive = LubricatorType.ULTRA, Status = LubricatorStatus.Ok },
                    ConnectionData = new LubricatorConnectionData { Point = "Point " + id },
                });

                // The index is closed as when the process ends; the next start opens it from disk.
                Assert.True(Screen.RunUntil(() => !SynchronizationManager.IsRunning, AppHost.Timeout));
                // The shutdown comes only after synchronization has stopped.
                LuceneDataManager.ShutDown();
                AppHost.Start();

                // The text is the Point set in ConnectionData above, so finding it shows the
                // stored lubricator was listed.
                AppHost.WaitForText("Point " + id);
            }
            finally
            {
                // In finally, so network access is restored for later facts even when the wait
                // fails.
                Connectivity.NetworkAccess = NetworkAccess.Internet;
            }
        }

        /// <summary>
        /// Starts the app with a user who has chosen customer and area; a stored one is kept, as
        /// replacing the user while the app syncs in the background may log it out.
        /// </summary>
        static LubricatorListPage StartWithCompleteUser()
        {
            AppHost.Start();
            // Any page other than TabPage after the start means no complete user was stored, so
            // one is stored and the app started again.
            if (!(Application.Current.MainPage is TabPage))
            {
                AppHost.StoreUser(loggedIn: true);
                AppHost.Start();
            }
            return AppHost.WaitFor<LubricatorListPage>();
        }

        /// <summary>
        /// The hidden gesture: a double tap on the logo of the page's navigation bar.
        /// </summary>
        static SimulatorDialog OpenSimulator(Page page)
        {
            // The logo is found by name inside the navigation bar set as the page's title view.
            var logo = ((NavigationBar)NavigationPage.GetTitleView(page)).FindByName<HiddenGestureImage>("imgPermaLogo");
            // The logo may carry more than one tap recognizer; Single with two required taps picks
            // the double-tap one and throws if there is not exactly one.
            logo.GestureRecognizers.OfType<TapGestureRecognizer>().Single(g => g.NumberOfTapsRequired == 2).SendTapped(logo);
            return AppHost.WaitFor<SimulatorDialog>();
        }

        static FakeLubricatorInfoDialog TapFakeLubricator(SimulatorDialog simulator, FakeLubricator lubricator)
        {
            var list = Descendants(simulator).OfType<CustomListView>().Single();
            // The row index is the lubricator's position in the list's ItemsSource, so the tap
            // lands on that fake.
            list.NotifyRowTapped(list.ItemsSource.Cast<object>().ToList().IndexOf(lubricator), null);
            return AppHost.WaitFor<FakeLubricatorInfoDialog>();
        }

        static IEnumerable<Element> Descendants(Element element)
        {
            // LogicalChildren is reached through IElementController, giving each child before its
            // own descendants.
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (var descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }

        static IEnumerable<Android.Views.View> Views(Android.Views.ViewGroup group)
        {
            // Each child view is yielded before the views inside it, descending into every
            // ViewGroup.
            for (var i = 0; i < group.ChildCount; i++)
            {
                var child = group.GetChildAt(i);
                yield return child;
                if (child is Android.Views.ViewGroup childGroup)
                {
                    foreach (var view in Views(childGroup))
                    {
                        yield return view;
                    }
                }
            }
        }
    }
}
