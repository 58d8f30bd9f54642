/*
 * Drives the overview and the screens around it through their view models, commands and tap
 * gestures, on the one app that AppHost restarts for each test. StartOnList puts three lubricators
 * with distinct plants, areas and reception times into storage and opens the overview. Listed then
 * reads back only those plants, so other lubricators in the shared store do not disturb the
 * checks. The sort and filter helpers go through the dialogs step by step and wait for the
 * overview to come back. Tests that change the stored sort, filter, language or user put it back
 * in finally blocks, because later tests start from the same store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Bluetooth;
using norvilor.BTApp.Droid;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.Configuration;
using norvilor.BTApp.Foundation.DataStorage;
using norvilor.BTApp.Foundation.Interfaces;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend;
using norvilor.BTApp.Frontend.Controls;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace norvilor.Tests.Screens
{
    /// <summary>
    /// The screens around the overview: search, sort, sort and filter, settings, the More page
    /// with its links, the FAQ and the application log.
    /// </summary>
    public class ScreensTests
    {
        /// <summary>
        /// Plant names that mark this class's lubricators among the others in storage; their
        /// alphabetical order A, B, C is what the sort tests check.
        /// </summary>
        static readonly string[] Plants = { "ScrPlantA", "ScrPlantB", "ScrPlantC" };

        /// <summary>
        /// Starts the app with the demo user and three lubricators of its area, stored as a
        /// connection stores them, received 2 hours, 3 days and 10 days ago; returns the overview.
        /// </summary>
        static LubricatorListPage StartOnList()
        {
            // Set before the starts below, so that their start-up finds internet access.
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            // Only a run whose Lucene data manager is not yet initialized takes this extra start;
            // later tests skip it.
            if (!LuceneDataManager.IsInitialized)
            {
                AppHost.Start();
            }
            AppHost.StoreUser(loggedIn: true);
            AppHost.Start();
            // Stored after the start's synchronization has ended and closed its dialog, they are
            // older than its last send and stay local.
            Assert.True(Screen.RunUntil(() => !SynchronizationManager.IsRunning, AppHost.Timeout) && Screen.Drain(AppHost.Timeout));
            // Reception ages per plant: A 2 hours, B 3 days, C 10 days. A seven-day filter
            // therefore keeps A and B and drops C.
            var ago = new[] { TimeSpan.FromHours(2), TimeSpan.FromDays(3), TimeSpan.FromDays(10) };
            for (int i = 0; i < Plants.Length; i++)
            {
                // Ids end in 01 to 03. An id already stored by an earlier test is left as it is,
                // so each lubricator is inserted once per run.
                var id = $"0C-5C-00-00-00-0{i + 1}";
                if (LubricatorAccess.Shared.Get(id) == null)
                {
                    // Stored in area 11, the area of the stored user, so that the overview of that
                    // user lists them.
                    LubricatorAccess.Shared.InsertOrReplace(new Lubricator
                    {
                        UId = Guid.NewGuid().ToString(),
                        Id = id,
                        CustomerAreaId = "11",
                        Source = Lubricator.DataSource.Connection,
                        TimeReceivedUtc = DateTime.UtcNow - ago[i],
                        BroadcastData = new LubricatorBroadcastData { LubricatorId = id, Drive = LubricatorType.STAR, CanisterSize = LubricatorCanisterType.LC250, RunTimeBase = RunTimeBaseUnit.MONTHS, RunTimeValue = 6, LcLevel = 100 },
                        ConnectionData = new LubricatorConnectionData { Plant = Plants[i], Area = "ScrArea" + i, Point = "ScrPoint" + i },
                    });
                }
            }
            // Starts again so that the overview is built with the new lubricators already in
            // storage.
            AppHost.Start();
            return AppHost.WaitFor<LubricatorListPage>();
        }

        /// <summary>
        /// The plants of this class's lubricators in the order the overview lists them.
        /// </summary>
        static List<string> Listed(LubricatorListPage page)
        {
            // Drains the queue first, so that the view model's list includes any pending refetch.
            Screen.Drain(AppHost.Timeout);
            // Keeps only this class's plants, in the order the view model lists them.
            return ((LubricatorListPageVM)page.BindingContext).Lubricators.Select(l => l.Plant).Where(Plants.Contains).ToList();
        }

        static T Find<T>(Element root, Func<T, bool> match) where T : Element
        {
            // Searches direct children first, then recurses into each child in turn; it returns
            // null when nothing in the tree matches.
            return root.LogicalChildren.OfType<T>().FirstOrDefault(match) ?? root.LogicalChildren.Select(c => Find(c, match)).FirstOrDefault(f => f != null);
        }

        /// <summary>
        /// A finger on the view: its tap gestures fire.
        /// </summary>
        static void Tap(View view)
        {
            // Fires every tap recognizer on the view, whatever number of taps it requires.
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
            {
                tap.SendTapped(view);
            }
        }

        static MorePage OpenMoreTab()
        {
            var tabs = (TabPage)Application.Current.MainPage;
            // The second tab holds the More page.
            tabs.CurrentPage = tabs.Children[1];
            return AppHost.WaitFor<MorePage>();
        }

        /// <summary>
        /// Opens the sort dialog from the title view, picks the option and the direction (the
        /// resource key of its radio button) and sorts; returns the overview shown again.
        /// </summary>
        static LubricatorListPage SortWithDialog(LubricatorListPage list, SortOptions option, string directionKey)
        {
            ((LubricatorListPageVM)list.BindingContext).SortCommand.Execute(null);
            // The sort dialog is shown inside a dialog content page that becomes the current page.
            var sortDialog = Find<SortDialog>(AppHost.WaitFor<DialogContentPage>(), d => true);
            // Uses the enum value as the picker index, so the SortOptions order must match the
            // picker's items.
            Find<Picker>(sortDialog, p => true).SelectedIndex = (int)option;
            // Picks the radio button whose title is the localized text for the direction key.
            Tap(Find<norvilor.BTApp.Frontend.Controls.RadioButton>(sortDialog, r => r.Title == ResourceLoader.Instance[directionKey]));
            ((SortDialogVM)sortDialog.BindingContext).SortButtonCommand.Execute(null);
            return AppHost.WaitFor<LubricatorListPage>();
        }

        /// <summary>
        /// Opens the sort-and-filter dialog from the title view, checks the radio button of the
        /// primary filter with its pick, picks the secondary filter and applies.
        /// </summary>
        static void SortAndFilter(LubricatorListPage list, string radioKey, string pick, SecondayFilterOption secondary, bool clear = false)
        {
            // Finds the filter button by its image source, which contains "Filter" both when
            // inactive and when active.
            Find<ImageButton>(list, b => b.Source.ToString().Contains("Filter")).Command.Execute(null);
            var dialog = AppHost.WaitFor<SortAndFilterDialog>();
            // Drains so that the dialog's pickers have their items before any is selected.
            Screen.Drain(AppHost.Timeout);
            var vm = (SortAndFilterDialogVM)dialog.BindingContext;
            if (clear)
            {
                // Clearing closes the dialog on its own; no radio button or picker is touched on
                // this path.
                vm.ClearButtonCommand.Execute(null);
                AppHost.WaitFor<LubricatorListPage>();
                return;
            }
            // radioKey and pick are used only when not clearing; callers that clear pass null for
            // both.
            Tap(Find<norvilor.BTApp.Frontend.Controls.RadioButton>(dialog, r => r.Title == ResourceLoader.Instance[radioKey]));
            var primary = Find<Picker>(dialog, p => p.ItemsSource == vm.PrimaryFilterOption);
            // IndexOf gives -1 for a null or unknown pick, which leaves the primary picker without
            // a selection.
            primary.SelectedIndex = primary.Items.IndexOf(pick);
            // The secondary picker's index equals the enum value, as in the sort dialog.
            Find<Picker>(dialog, p => p.ItemsSource == vm.SecondaryFilterOption).SelectedIndex = (int)secondary;
            vm.ApplyButtonCommand.Execute(null);
            AppHost.WaitFor<LubricatorListPage>();
            Screen.Drain(AppHost.Timeout);
            // Away to the More tab and back: the overview appears again and rebuilds its list.
            OpenMoreTab();
            var tabs = (TabPage)Application.Current.MainPage;
            tabs.CurrentPage = tabs.Children[0];
            AppHost.WaitFor<LubricatorListPage>();
        }

        [Fact]
        public void SearchListsMatchingLubricatorsOnly()
        {
            var list = StartOnList();
            var vm = (LubricatorListPageVM)list.BindingContext;
            var searchBar = list.FindByName<SearchBar>("searchBar");
            var searchRow = list.FindByName<Grid>("searchRow");
            // The search row stays hidden until the search command shows it.
            Assert.False(searchRow.IsVisible);

            vm.SearchCommand.Execute(null);
            Assert.True(searchRow.IsVisible);
            // Lowercase input still finds ScrPlantB, so matching ignores case.
            searchBar.Text = "scrplantb";
            // Search results arrive through the UI queue, so the check runs the queue until only
            // plant B is left.
            Assert.True(Screen.RunUntil(() => Listed(list).SequenceEqual(new[] { "ScrPlantB" }), AppHost.Timeout));
            // The icon shows the active state while a search text is set.
            Assert.Equal("Search_active.png", vm.SearchIcon);

            searchBar.Text = "nolubricatorhasthis";
            Assert.True(Screen.RunUntil(() => Listed(list).Count == 0, AppHost.Timeout));
            // No text of these lubricators is left on the page either.
            Assert.DoesNotContain(Screen.VisibleTexts(list), t => t.StartsWith("Scr"));

            // The cancel button of the search row ends the search and dismisses the keyboard.
            vm.CancelSearchOperationCommand.Execute(null);
            Assert.False(searchRow.IsVisible);
            Assert.True(Screen.RunUntil(() => Listed(list).Count == 3, AppHost.Timeout));
            // Cancelling hides the row, brings back all three lubricators and resets the icon.
            Assert.Equal("Search.png", vm.SearchIcon);
        }

        [Fact]
        public void SearchSortAndFilterHoldWhileLubricatorsBroadcast()
        {
            var list = StartOnList();
            var vm = (LubricatorListPageVM)list.BindingContext;
            // Addresses of the lubricators that the Bluetooth device class broadcasts during the
            // scan.
            var played = BluetoothDeviceStandIn.Lubricators.Select(l => l.Address).ToList();
            // Overview ids use dashes; converting them to uppercase colon form makes them
            // comparable with the broadcast addresses.
            Func<List<string>> shown = () => vm.Lubricators.Select(l => l.Id?.Replace('-', ':').ToUpperInvariant()).ToList();
            // Waits until every broadcast lubricator shows in the overview, then notes the time.
            Assert.True(Screen.RunUntil(() => played.All(shown().Contains), AppHost.Timeout));
            var heard = DateTime.UtcNow;

            vm.SearchCommand.Execute(null);
            list.FindByName<SearchBar>("searchBar").Text = "zzz";
            // A search text that no lubricator contains empties the list.
            Assert.True(Screen.RunUntil(() => vm.Lubricators.Count == 0, AppHost.Timeout));
            // Each lubricator broadcasts again within a second: none comes back.
            Assert.False(Screen.RunUntil(() => vm.Lubricators.Count > 0, TimeSpan.FromSeconds(3)));
            vm.CancelSearchOperationCommand.Execute(null);

            // Longer than a lubricator counts as received since its last stored broadcast.
            Screen.RunUntil(() => DateTime.UtcNow - heard > TimeSpan.FromSeconds(13), AppHost.Timeout);
            // and each was heard within the last 3 s: the scan runs and the UI queue has caught up
            // with the broadcasts
            Assert.True(Screen.RunUntil(() => played.All(id => vm.Lubricators.Any(l => l.Id?.Replace('-', ':').ToUpperInvariant() == id && DateTime.UtcNow - l.Lubricator.TimeReceivedUtc < TimeSpan.FromSeconds(3))), AppHost.Timeout));
            try
            {
                // Sorts by plant in ascending order while broadcasts keep arriving.
                SortWithDialog(list, SortOptions.Plant, "SortDialog_Asc");
                Screen.Drain(AppHost.Timeout);
                var rows = shown();
                // Every listed row is one of the broadcast lubricators.
                Assert.Subset(rows.ToHashSet(), played.ToHashSet());
                // The stored order, narrowed to the listed ids, must equal the shown order, so the
                // overview follows the stored sort.
                var stored = LubricatorAccess.Shared.GetAll(DataFetchModelAccess.Current, UserDataAccess.GetUser.UserModel).Select(l => l.Id?.Replace('-', ':').ToUpperInvariant());
                Assert.Equal(stored.Where(rows.Contains), rows);
                // For three more seconds of broadcasts, the order must stay the same.
                Assert.False(Screen.RunUntil(() => !shown().SequenceEqual(rows), TimeSpan.FromSeconds(3)));

                // Filtering to lubricators currently receivable still lists only broadcast ones.
                SortAndFilter(list, "SortFilterDialog_FilterByAllDescription", null, SecondayFilterOption.CurrentlyReceivable);
                Assert.Subset(shown().ToHashSet(), played.ToHashSet());
                SortAndFilter(list, null, null, SecondayFilterOption.All, clear: true);
                Screen.Drain(AppHost.Timeout);
                // After the filter is cleared, the same rows as before come back; they are
                // compared without regard to order.
                Assert.Equal(rows.OrderBy(r => r), shown().OrderBy(r => r));
            }
            finally
            {
                // Saves the default sort again, because the sort model is stored and later starts
                // read it.
                DataFetchModelAccess.Current.SortModel = new Sort();
                DataFetchModelAccess.Save();
            }
        }

        [Fact]
        public void SortDialogOrderIsKeptAcrossRestart()
        {
            var list = StartOnList();
            try
            {
                list = SortWithDialog(list, SortOptions.Plant, "SortDialog_Desc");
                // Descending by plant reverses the order of the seeded plants.
                Assert.Equal(new[] { "ScrPlantC", "ScrPlantB", "ScrPlantA" }, Listed(list));

                // A new process reads the fetch model from storage again.
                typeof(DataFetchModelAccess).GetField("currentInstance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                // With the cached fetch model cleared, this start must load the sort from storage,
                // so the order shows that it was saved.
                AppHost.Start();
                Assert.Equal(new[] { "ScrPlantC", "ScrPlantB", "ScrPlantA" }, Listed(AppHost.WaitFor<LubricatorListPage>()));
                Assert.Equal(SortOptions.Plant, DataFetchModelAccess.Current.SortModel.SortBy);
            }
            finally
            {
                // Saves the default sort, so that other tests list in their usual order.
                DataFetchModelAccess.Current.SortModel = new Sort();
                DataFetchModelAccess.Save();
            }
        }

        [Fact]
        public void SortAndFilterDialogFiltersByTimePlantReceptionAndArea()
        {
            var list = StartOnList();
            var vm = (LubricatorListPageVM)list.BindingContext;
            try
            {
                // Only A at 2 hours and B at 3 days were received within the last seven days; C at
                // 10 days drops out.
                SortAndFilter(list, "SortFilterDialog_FilterByAllDescription", null, SecondayFilterOption.DuringLast7DaysReceived);
                Assert.Equal(new[] { "ScrPlantA", "ScrPlantB" }, Listed(list));
                // The filter icon shows the active state while a filter is applied.
                Assert.Equal("FilterActive.png", vm.FilterImg);

                // None of them is received right now: nothing matches.
                SortAndFilter(list, "Lubricator_Plant", "ScrPlantB", SecondayFilterOption.CurrentlyReceivable);
                // Plant B was stored, not broadcast, so "currently receivable" leaves nothing.
                Assert.Empty(vm.Lubricators);

                // ScrArea2 belongs only to the third lubricator, plant C.
                SortAndFilter(list, "Lubricator_Area", "ScrArea2", SecondayFilterOption.All);
                Assert.Equal(new[] { "ScrPlantC" }, Listed(list));

                // A search narrows the filtered rows too; an empty one lists them again.
                vm.SearchCommand.Execute(null);
                var searchBar = list.FindByName<SearchBar>("searchBar");
                searchBar.Text = "nolubricatorhasthis";
                Assert.True(Screen.RunUntil(() => Listed(list).Count == 0, TimeSpan.FromSeconds(5)), "filtered rows kept by the search");
                // An empty search text lifts the search, but the area filter still holds.
                searchBar.Text = string.Empty;
                Assert.True(Screen.RunUntil(() => Listed(list).SequenceEqual(new[] { "ScrPlantC" }), AppHost.Timeout));
                vm.CancelSearchOperationCommand.Execute(null);
            }
            finally
            {
                // Clearing in the finally block removes the stored filter for the tests that
                // follow.
                SortAndFilter(list, null, null, SecondayFilterOption.All, clear: true);
            }
            Assert.Equal(3, Listed(list).Count);
            // After clearing, all three return and the icon is inactive again.
            Assert.Equal("Filter.png", vm.FilterImg);
        }

        [Fact]
        public void LanguageChoiceIsFollowedAndKeptAcrossRestart()
        {
            StartOnList();
            OpenMoreTab();
            try
            {
                ((MenuPageVM)Screen.CurrentPage.BindingContext).SettingsTappedCommand.Execute(null);
                var settings = AppHost.WaitFor<SettingsPage>();
                var vm = (SettingsPageVM)settings.BindingContext;
                // Picks German by its culture name; the event arguments carry the language item as
                // the tapped item.
                vm.LanguageSelectedCommand.Execute(new ItemTappedEventArgs(null, vm.SupportedLanguages.Single(l => l.LanguageCulture.Name == "de"), 1));
                // Texts switch at once: the settings title appears in German.
                AppHost.WaitForText("Einstellungen");
                Assert.Contains("Deutsch", Screen.VisibleTexts(settings));
                var tabs = (TabPage)Application.Current.MainPage;
                // Both tab titles follow the new language too.
                Assert.Equal(new[] { "Übersicht", "Mehr" }, tabs.Children.Select(c => c.Title));
                // the overview's own heading follows too
                Assert.Contains("Übersicht", Screen.VisibleTexts(((NavigationPage)tabs.Children[0]).CurrentPage));

                // Sleeping first lets Xamarin.Forms persist the application properties, which the
                // next start reads the culture from.
                Application.Current.SendSleep();
                AppHost.Start();
                AppHost.WaitForText("Übersicht");
                // The choice is kept under UICulture in the application properties and in the app
                // instance.
                Assert.Equal("de", Application.Current.Properties["UICulture"]);
                Assert.Equal("de", norvilor.BTApp.Frontend.App.AppInstance.AppUICulture);
            }
            finally
            {
                // Switches back to English and sleeps again, so that later starts come up in
                // English.
                OpenMoreTab();
                ((MenuPageVM)Screen.CurrentPage.BindingContext).SettingsTappedCommand.Execute(null);
                var vm = (SettingsPageVM)AppHost.WaitFor<SettingsPage>().BindingContext;
                vm.LanguageSelectedCommand.Execute(new ItemTappedEventArgs(null, vm.SupportedLanguages.Single(l => l.LanguageCulture.Name == "en"), 0));
                Application.Current.SendSleep();
            }
            // The English settings title confirms that the reset took effect.
            AppHost.WaitForText("Settings");
        }

        [Fact]
        public void MorePageOpensCustomerSettingsFaqAndLinksAndLogsOut()
        {
            StartOnList();
            var more = OpenMoreTab();
            var texts = Screen.VisibleTexts(more);
            // The version shows as three parts, with the revision shown separately.
            Assert.Contains(typeof(MainActivity).Assembly.GetName().Version.ToString(3), texts);
            Assert.Contains(typeof(MainActivity).Assembly.GetName().Version.Revision.ToString(), texts);

            Tap(more.FindByName<Label>("lblCustomers"));
            AppHost.WaitFor<SelectCustomerPage>();
            // The customer page lists the stored user's customer.
            AppHost.WaitForText("Northfield Paper Mill");
            Tap(more.FindByName<Label>("lblSettings"));
            AppHost.WaitFor<SettingsPage>();
            Tap(more.FindByName<Label>("lblFaq"));
            var faq = AppHost.WaitFor<FAQPage>();
            AppHost.WaitForText("How do I connect to a lubricator?");
            // The FAQ web view loads the URL that the platform's base URL service returns.
            Assert.Equal(DependencyService.Get<IBaseUrl>().GetFaq(), ((UrlWebViewSource)Find<WebView>(faq, w => true).Source).Url);

            var options = Find<MenuOptions>(more, o => true);
            // Clears the recorded URIs, so only the four link taps are compared.
            Browser.OpenedUris.Clear();
            foreach (var name in new[] { "lblTAndC", "lblPrivacy", "lblImprint", "lblWebsite" })
            {
                Tap(options.FindByName<Label>(name));
            }
            // Each link opens its English URI, in the order the labels were tapped.
            Assert.Equal(new[] { BaseConfig.Instance.TermsAndConditionsUriEn, BaseConfig.Instance.PrivacyUriEn, BaseConfig.Instance.ImprintUriEn, BaseConfig.Instance.WebsiteUriEn },
                Browser.OpenedUris.Select(u => u.ToString()));

            try
            {
                // Logging out shows the login dialog, whose forgot-password command opens the
                // browser at the configured URI.
                Tap(options.FindByName<Label>("lblLogout"));
                var login = AppHost.WaitFor<LoginDialog>();
                ((LoginDialogVM)login.BindingContext).ForgetPasswordCommand.Execute(null);
                Assert.Equal(BaseConfig.ForgetPasswordUri, Browser.OpenedUris.Last());
            }
            finally
            {
                // Stores the user again, so that later tests start logged in whatever state logout
                // left behind.
                AppHost.StoreUser(loggedIn: true);
            }
        }

        [Fact]
        public void ApplicationLogIsShownDeletedAndShared()
        {
            StartOnList();
            var more = OpenMoreTab();
            // The log is reached through the only label that carries a double-tap recognizer.
            Tap(Find<Label>(more, l => l.GestureRecognizers.OfType<TapGestureRecognizer>().Any(g => g.NumberOfTapsRequired == 2)));
            var page = AppHost.WaitFor<ApplicationLog>();
            var vm = (ApplicationLogVM)page.BindingContext;
            Assert.Contains("App started", string.Concat(vm.LogParts));

            // Cancelled: the log stays.
            vm.ClearLog.Execute(null);
            Screen.Drain(AppHost.Timeout);
            // The last dialog shown is the delete confirmation.
            Assert.Equal(ResourceLoader.Instance["ApplicationLog_DeleteMessage"], Screen.Dialogs.Last().Message);
            Assert.Contains("App started", string.Concat(vm.LogParts));

            // Queues Accept as the answer to the next dialog, so this clear goes through.
            Screen.AnswerNext(ResourceLoader.Instance["Accept"]);
            vm.ClearLog.Execute(null);
            Screen.Drain(AppHost.Timeout);
            Assert.DoesNotContain("App started", string.Concat(vm.LogParts));
            // The cleared log gets a line that records the clearing.
            Assert.Contains("Log cleared by user.", string.Concat(Screen.VisibleTexts(page)));
            // Only the log went: the lubricators are still stored.
            Assert.NotNull(LubricatorAccess.Shared.Get("0C-5C-00-00-00-01"));

            vm.ShareLog.Execute(null);
            Screen.Drain(AppHost.Timeout);
            // Sharing passes the log file itself, and that file still exists after the log was
            // cleared.
            Assert.Equal(Logging.Instance.LogFilePath, Share.Requests.Last().File.FullPath);
            Assert.True(System.IO.File.Exists(Share.Requests.Last().File.FullPath));
        }
    }
}
