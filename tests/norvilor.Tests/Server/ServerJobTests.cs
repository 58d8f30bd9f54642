/*
 * Drives the app from start to finish against the test web server behind AppHost.Server, whose
 * store the tests both seed and inspect. Helpers put user applications on the server, put or
 * change lubricators in the local LubricatorAccess store, restart the app with a prepared user
 * state, and wait until synchronization has gone quiet. The tests then act through page view
 * models, controls and the Screen helper, and assert on the local store and the server's store
 * alike. AppHost, Screen, Connectivity and SynchronizationManager are static and shared, so tests
 * that change the network, the culture or event handlers restore them in finally blocks. The
 * failed-reply tests instead call the API client directly against a one-shot HttpListener on the
 * loopback address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.ApiConnection.WebApi;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using Zalvevel.Server;

namespace norvilor.Tests.Server
{
    /// <summary>
    /// The jobs against the web API: log in, customer and area, synchronize, merge, log out.
    /// </summary>
    public class ServerJobTests
    {
        /// <summary>
        /// A property, so the demo seed user is looked up again on each use; First throws if the
        /// seed data has no user named "demo".
        /// </summary>
        private static SeedUser Demo => AppHost.Server.Store.Data.Users.First(u => u.UserName == "demo");

        /// <summary>
        /// A fresh address per test keeps tests apart on the shared server and local store: "5E"
        /// plus the first five bytes of a new GUID in hex, for example bytes 3A 0F B2 77 C1 give
        /// "5E-3A-0F-B2-77-C1".
        /// </summary>
        private static string NewMac() => "5E-" + string.Join("-", Guid.NewGuid().ToByteArray().Take(5).Select(b => b.ToString("X2")));

        /// <summary>
        /// Null while the server has no entry with this address; the match ignores case, and tests
        /// poll this inside RunUntil until a sent change shows up.
        /// </summary>
        private static StoredUserApplication OnServer(string mac) =>
            AppHost.Server.Store.UserApplications.FirstOrDefault(a => string.Equals(a.MacAddress, mac, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A user application entered on the web (account 12, a STAR with 250 ml and by default
        /// 84 days).
        /// </summary>
        private static void SaveOnServer(string mac, string point, int periodId = 14, int days = 84)
        {
            // The point and the address go into the JSON text unescaped, so they must not contain
            // quotes or backslashes; only the period id and the dispense days vary, and every
            // other field is fixed.
            var record = JsonDocument.Parse($"{{\"account_id\":\"12\",\"productfamily_id\":1,\"driveunit_id\":1,\"volume_id\":3,\"period_id\":{periodId},\"dispense_time\":{days},\"amount\":1,\"plant\":\"Web plant\",\"area\":\"Web area\",\"point\":\"{point}\",\"mac_addr\":\"{mac}\"}}");
            // Fails the test at once if the store refused the record, rather than later in an
            // assertion about retrieval.
            Assert.NotNull(AppHost.Server.Store.Save(Demo, record.RootElement).Saved);
        }

        /// <summary>
        /// A configured STAR stored as the Bluetooth path stores it after reading its connection
        /// data, last received a minute ago; by default with 12 weeks.
        /// </summary>
        private static void StoreLocally(string mac, string area, string point, RunTimeBaseUnit unit = RunTimeBaseUnit.WEEKS, int value = 12)
        {
            // Each call gives the record a new UId, with a received time a minute in the past and
            // a connection source, so it is treated as a lubricator already read over Bluetooth.
            LubricatorAccess.Shared.InsertOrReplace(new Lubricator
            {
                UId = Guid.NewGuid().ToString(),
                Id = mac,
                CustomerAreaId = area,
                Source = Lubricator.DataSource.Connection,
                TimeReceivedUtc = DateTime.UtcNow.AddMinutes(-1),
                BroadcastData = new LubricatorBroadcastData { LubricatorId = mac, Drive = LubricatorType.STAR, CanisterSize = LubricatorCanisterType.LC250, RunTimeBase = unit, RunTimeValue = value },
                ConnectionData = new LubricatorConnectionData { MacAddress = mac, Plant = "Plant", Area = "Area", Point = point }
            });
        }

        /// <summary>
        /// A change read from the lubricator over Bluetooth.
        /// </summary>
        private static void ChangeLocally(string mac, string point)
        {
            // Takes a clone of the stored connection data, changes only its point and writes it
            // back; that write is the local change that starts the automatic synchronization.
            var data = LubricatorConnectionData.Clone(LubricatorAccess.Shared.Get(mac).ConnectionData);
            data.Point = point;
            LubricatorAccess.Shared.InsertOrReplace(data);
        }

        private static void WaitForSync()
        {
            // First waits until no synchronization is running, then lets Screen drain the work
            // still queued, each within AppHost.Timeout.
            Assert.True(Screen.RunUntil(() => !SynchronizationManager.IsRunning, AppHost.Timeout), "synchronization still running");
            Screen.Drain(AppHost.Timeout);
        }

        /// <summary>
        /// Lets the synchronizations that a change starts after 3 s run out.
        /// </summary>
        private static void WaitForAutomaticSync()
        {
            // Start of the current quiet window; any poll that sees a synchronization running
            // moves it forward.
            var quietSince = DateTime.UtcNow;
            Assert.True(Screen.RunUntil(() =>
            {
                if (SynchronizationManager.IsRunning)
                {
                    quietSince = DateTime.UtcNow;
                }
                // Succeeds only after more than 4 s without a running synchronization, which is
                // longer than the 3 s delay, so a run that a change has scheduled but not yet
                // started is still caught. Example: a run ends at 2 s, so the wait returns just
                // after 6 s.
                return DateTime.UtcNow - quietSince > TimeSpan.FromSeconds(4);
            }, AppHost.Timeout), "synchronization still running");
        }

        /// <summary>
        /// Starts the app again with the user state that store sets.
        /// </summary>
        private static void Restart(Action store)
        {
            // The first start and its wait let that start's synchronization finish before store
            // writes the user data, so nothing running overwrites it; the second start then reads
            // the prepared state.
            AppHost.Start();
            WaitForSync();
            store();
            AppHost.Start();
            WaitForSync();
        }

        /// <summary>
        /// Starts the app with the demo user in the area. A user who has never synchronized gets
        /// the sync dialog at the start; one who synchronized just now does not.
        /// </summary>
        private static LubricatorListPage StartInArea(string area, Action beforeStart = null, bool synchronizedJustNow = false)
        {
            // Saves a logged-in user in the given area before the second start, so the start's
            // synchronization runs for that area.
            Restart(() =>
            {
                AppHost.StoreUser(loggedIn: true);
                UserDataAccess.GetUser.UserModel.AreaId = area;
                UserDataAccess.SaveUser();
                if (synchronizedJustNow)
                {
                    // A retrieve timestamp of now counts as having synchronized just now, which
                    // keeps the sync dialog from appearing at the start.
                    SynchronizationManager.SettingsProvider.SaveSettings(null, new SynchronizationSettings { LastRetrieveIncludingPicturesTimestamp = DateTime.UtcNow });
                }
                // Runs after the user is saved and before the second start, so anything it stores
                // locally is already present when the start's synchronization runs.
                beforeStart?.Invoke();
            });
            return AppHost.WaitFor<LubricatorListPage>();
        }

        /// <summary>
        /// Depth-first and parent before children, through the logical children only; the element
        /// passed in is not itself included.
        /// </summary>
        private static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => new[] { child }.Concat(Descendants(child)));

        /// <summary>
        /// Types into the two fields and taps the login button (which does nothing while disabled).
        /// </summary>
        private static LoginDialog LogIn(string userName, string password)
        {
            var login = AppHost.WaitFor<LoginDialog>();
            // Relies on the user name field coming before the password field in logical order.
            var entries = Descendants(login).OfType<Entry>().ToArray();
            entries[0].Text = userName;
            entries[1].Text = password;
            ((IButtonController)LoginButton(login)).SendClicked();
            return login;
        }

        /// <summary>
        /// Found by its caption, so a changed button text breaks every login test.
        /// </summary>
        private static Button LoginButton(LoginDialog login) => Descendants(login).OfType<Button>().First(b => b.Text == "Log in");

        [Fact]
        public void LogIn_AcceptToS_ChooseCustomerAndArea_ShowsMainPage()
        {
            // Logged out, so the second start of Restart leads to the login dialog.
            Restart(() => AppHost.StoreUser(loggedIn: false));
            // Deleting the picture first is what lets the final assertion prove that the sync
            // after login saved it again.
            ImageHandler.DeleteImage(ImageHandler.GetProductFamilyImageId(4001));
            LogIn("demo", "demo1234");

            var tos = AppHost.WaitFor<ToSPage>();
            var tosVm = (ToSPageVM)tos.BindingContext;
            tosVm.IsToSAccepted = true;
            tosVm.OnContinueCommand.Execute(null);
            var customers = (SelectCustomerPageVM)AppHost.WaitFor<SelectCustomerPage>().BindingContext;
            // Waits for a known customer name so the list has loaded before a customer is tapped.
            AppHost.WaitForText("Harbor Cement Works");
            customers.CustomerTappedCommand.Execute(new ItemTappedEventArgs(null, customers.Customers.First(c => c.CustomerName == "Northfield Paper Mill"), 0));
            var areas = (SelectCustomerAreaPageVM)AppHost.WaitFor<SelectCustomerAreaPage>().BindingContext;
            AppHost.WaitForText("Machine hall B");
            // This area must not be offered in the chosen customer's area list.
            Assert.DoesNotContain("Kiln line", Screen.VisibleTexts(Screen.CurrentPage));
            areas.AreaTappedCommand.Execute(new ItemTappedEventArgs(null, areas.CustomerAreas.First(a => a.CustomerArea.Name == "Machine hall B"), 0));

            var list = AppHost.WaitFor<LubricatorListPage>();
            // The list sits in a navigation page inside the tab page, so it is the grandparent
            // that is checked.
            Assert.IsType<TabPage>(list.Parent.Parent);
            var user = UserDataAccess.GetUser.UserModel;
            // Compares all four ids and captions in one tuple, so a failure shows the whole user
            // selection.
            Assert.Equal(("1", "Northfield Paper Mill", "12", "Machine hall B"), (user.CustomerId, user.CustomerCaption, user.AreaId, user.AreaCaption));
            // The key the app stored is one that the server still knows.
            Assert.Contains(user.ApiKey, AppHost.Server.Store.ApiKeys);
            // the synchronization after the login saved the product family pictures
            Assert.EndsWith("PF-4001", ImageHandler.GetImageSource(new Lubricator { Id = NewMac(), BroadcastData = new LubricatorBroadcastData { Drive = LubricatorType.STAR } }));
        }

        [Fact]
        public void LogIn_WithEmptyFieldWrongPasswordOrNoNetwork_ShowsTheAppsMessages()
        {
            // The same state as the previous test: the login dialog with no stored user.
            Restart(() => AppHost.StoreUser(loggedIn: false));
            var login = LogIn("demo", "");
            // With an empty password the button stays disabled, so the click sent by LogIn has no
            // effect.
            Assert.False(LoginButton(login).IsEnabled);
            Screen.Drain(AppHost.Timeout);
            // nothing is sent: the empty field shows its placeholder and no error comes up
            Assert.Contains("Password", Screen.VisibleTexts(login));
            Assert.DoesNotContain("Error", Screen.VisibleTexts(login));

            LogIn("demo", "wrong");
            // A wrong password reaches the server and comes back as this message.
            AppHost.WaitForText("User name or password is wrong.");
            ((LoginDialogVM)login.BindingContext).CloseErrorDialogCommand.Execute(null);
            try
            {
                // Connectivity is shared state; the finally block puts the network back for the
                // tests that follow.
                Connectivity.NetworkAccess = NetworkAccess.None;
                LogIn("demo", "demo1234");
                AppHost.WaitForText("No connection to the server.");
            }
            finally
            {
                Connectivity.NetworkAccess = NetworkAccess.Internet;
                ((LoginDialogVM)login.BindingContext).CloseErrorDialogCommand.Execute(null);
            }
            // None of the three failed attempts left a stored user behind.
            Assert.Null(UserDataAccess.GetUser.UserModel);
        }

        [Fact]
        public void Synchronize_FromSyncDialog_SendsChangedAndRetrievesChangedWithPictures()
        {
            string local = NewMac(), web = NewMac();
            // 90 days on the web, 4 months on the device: a month counts 30 days both ways
            SaveOnServer(web, "Web point", 15, 90);
            // The local entry and the deleted picture are set up before the second start, so the
            // start's synchronization sends the one and retrieves the other.
            var list = StartInArea("12", () =>
            {
                StoreLocally(local, "12", "Local point", RunTimeBaseUnit.MONTHS, 4);
                ImageHandler.DeleteImage(ImageHandler.GetProductFamilyImageId(4001));
            });

            // Any dialog left open fails the test, and its messages are listed in the failure
            // text.
            Assert.True(Screen.Dialogs.Count == 0, string.Join(" | ", Screen.Dialogs.Select(d => d.Message)));
            // The local 4 months go to the server as 120 dispense days (4 × 30).
            Assert.Equal(("Local point", 21, 120), (OnServer(local)?.Point, OnServer(local)?.PeriodId, OnServer(local)?.DispenseTime));
            Assert.NotNull(LubricatorAccess.Shared.Get(local));
            // The web entry was retrieved and marked as coming from the server rather than from a
            // connection.
            Assert.Equal(Lubricator.DataSource.ZALVEVEL, LubricatorAccess.Shared.Get(web)?.Source);
            // The web entry's 90 days come back as 3 months (90 / 30).
            Assert.Equal(((RunTimeBaseUnit?)RunTimeBaseUnit.MONTHS, 3), (LubricatorAccess.Shared.Get(web).BroadcastData.RunTimeBase, LubricatorAccess.Shared.Get(web).BroadcastData.RunTimeValue));
            var item = ((LubricatorListPageVM)list.BindingContext).Lubricators.First(l => l.Id == web);
            // The retrieval with pictures saved the product family picture again, so the list item
            // points to it.
            Assert.EndsWith("PF-4001", item.ImageSource);
            Assert.Contains("Web point", Screen.VisibleTexts(list));
        }

        [Fact]
        public void Synchronize_ByPullToRefresh_ShowsRetrievedLubricator()
        {
            var list = StartInArea("12");
            string web = NewMac();
            SaveOnServer(web, "Pulled point");

            // Stays null unless ProcessCompleted fires; xUnit's Assert.False on a nullable fails
            // for null, so the last assertion also proves that the event was raised.
            bool? offMainThread = null;
            // True when the handler runs off the main thread.
            EventHandler<SynchronizationProcessCompletedEventArgs> completed = (sender, e) => offMainThread = Device.IsInvokeRequired;
            SynchronizationManager.ProcessCompleted += completed;
            try
            {
                var listView = list.FindByName<ListView>("LubricatorListView");
                // Starts the refresh as a pull gesture would, and that starts a synchronization.
                listView.BeginRefresh();

                Assert.True(Screen.RunUntil(() => !listView.IsRefreshing, AppHost.Timeout));
                AppHost.WaitForText("Pulled point");

                // Edited on the web a second later: the copy retrieved without connect_ts is not
                // sent back, so the edit comes without a conflict.
                Thread.Sleep(1100);
                // Saved a second time under the same address, which changes the existing server
                // entry.
                SaveOnServer(web, "Pulled point (edited)");
                listView.BeginRefresh();
                Assert.True(Screen.RunUntil(() => !listView.IsRefreshing, AppHost.Timeout));
                AppHost.WaitForText("Pulled point (edited)");
                Assert.False(LubricatorAccess.Shared.Get(web).InConflict);

                // Pulled while an automatic synchronization runs: the spinner stops with it.
                SynchronizationManager.StartSynchronization(UserDataAccess.GetUser.UserModel);
                // A pull during a running synchronization must not leave the spinner turning once
                // that run ends.
                listView.BeginRefresh();
                Assert.True(Screen.RunUntil(() => !listView.IsRefreshing, AppHost.Timeout), "still refreshing");
            }
            finally
            {
                // The event is static, so the handler is removed even when an assertion fails.
                SynchronizationManager.ProcessCompleted -= completed;
            }
            // the page is changed from the result on the main thread
            Assert.False(offMainThread);
        }

        [Fact]
        public void Synchronize_UnderACalendarOtherThanGregorian_RetrievesTheChangesSinceTheLastOne()
        {
            var list = StartInArea("12");
            string web = NewMac();
            SaveOnServer(web, "Thai point");
            // Saved so the finally block can restore the culture for the tests that follow.
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // the Thai Buddhist calendar counts 543 years more
                CultureInfo.CurrentCulture = new CultureInfo("th-TH");
                var listView = list.FindByName<ListView>("LubricatorListView");
                listView.BeginRefresh();
                Assert.True(Screen.RunUntil(() => !listView.IsRefreshing, AppHost.Timeout));
            }
            finally
            {
                // Restored before the wait for the text, so only the synchronization ran under the
                // Thai culture.
                CultureInfo.CurrentCulture = culture;
            }
            // The entry saved just before is shown only if its change time was seen as later than
            // the last synchronization.
            AppHost.WaitForText("Thai point");
        }

        [Fact]
        public void Synchronize_AfterLocalChange_SendsItWithoutAsking()
        {
            string mac = NewMac();
            // The lubricator is stored before the start, so the start's synchronization already
            // sends its first state.
            StartInArea("12", () => StoreLocally(mac, "12", "Before"));

            ChangeLocally(mac, "After");

            // Polls the server until the new point arrives; no sync is started by the test.
            Assert.True(Screen.RunUntil(() => OnServer(mac)?.Point == "After", AppHost.Timeout), "change not sent");
            // Lets that change's synchronizations end before the broadcast change, so the two
            // sends stay apart.
            WaitForAutomaticSync();

            // A broadcast with another level than the connection data: its level is sent.
            var broadcast = LubricatorBroadcastData.Clone(LubricatorAccess.Shared.Get(mac).BroadcastData);
            // A level that differs from the one in the connection data.
            broadcast.LcLevel = 180;
            LubricatorAccess.Shared.InsertOrReplace(broadcast);
            // The server receives the broadcast level as its fill level.
            Assert.True(Screen.RunUntil(() => OnServer(mac)?.FillLevel == 180, AppHost.Timeout), "broadcast level not sent");
            WaitForAutomaticSync();
            // The level is still in the local record after the synchronization, so the reply did
            // not replace it with an older one.
            Assert.Equal(180, LubricatorAccess.Shared.Get(mac).BroadcastData.LcLevel);
        }

        [Fact]
        public void Synchronize_ItemTheServerRejects_IsDeletedLocally()
        {
            string mac = NewMac();
            // an area the user has lost on the server
            StartInArea("31", () => StoreLocally(mac, "31", "Rejected point"));

            // The server refused the entry for this area, and the synchronization deleted it
            // locally.
            Assert.Null(LubricatorAccess.Shared.Get(mac));
            // The refused entry was never stored on the server.
            Assert.Null(OnServer(mac));
        }

        [Fact]
        public void Synchronize_ItemChangedOnServerAndLocally_IsMarkedInConflict()
        {
            string mac = NewMac();
            SaveOnServer(mac, "Web point");
            // The start's synchronization retrieves the web entry.
            StartInArea("12");
            Assert.NotNull(LubricatorAccess.Shared.Get(mac));
            // no synchronization left to retrieve the web change before the local one is sent
            WaitForAutomaticSync();
            // changed on the web a second later (the server stamps to the second)
            Thread.Sleep(1100);
            // This web edit is later than the local copy's last retrieval.
            SaveOnServer(mac, "Changed on the web");

            ChangeLocally(mac, "Changed in the field");

            // The local change is sent and the server's newer edit turns it into a conflict.
            Assert.True(Screen.RunUntil(() => LubricatorAccess.Shared.Get(mac).InConflict, AppHost.Timeout), "no conflict");
            WaitForAutomaticSync();
            // The follow-up synchronizations leave the conflict mark in place.
            Assert.True(LubricatorAccess.Shared.Get(mac).InConflict);
            // The conflicting send did not overwrite the web edit.
            Assert.Equal("Changed on the web", OnServer(mac).Point);
        }

        [Fact]
        public void Merge_UnlinkedIntoLinked_FromDetailPage_LinksTheServerEntry()
        {
            string mac = NewMac();
            // The seeded server entry with Id 2, which after the start's synchronization is in the
            // local list of unlinked lubricators.
            var unlinked = AppHost.Server.Store.UserApplications.First(a => a.Id == 2);
            // the start's synchronization retrieves the area's entries, the unlinked one too
            var list = StartInArea("11", () => StoreLocally(mac, "11", "Field point"));
            Assert.Contains(LubricatorAccess.Shared.GetAllUnlinkedLubricators(), l => l.ZalvevelAppId == unlinked.Id);

            var listVm = (LubricatorListPageVM)list.BindingContext;
            // Opens the detail page of the locally stored lubricator, which is the one that has a
            // MAC address.
            listVm.LubricatorTappedCommand.Execute(new ItemTappedEventArgs(null, listVm.Lubricators.First(l => l.Id == mac), 0));
            var detail = AppHost.WaitFor<LubricatorDetailPage>();
            ((IButtonController)Descendants(detail).OfType<Button>().First(b => b.Text == "Merge with an existing entry")).SendClicked();
            var merge = AppHost.WaitFor<MergeLubricators>();
            // Waits for an entry's text so the merge list has loaded.
            AppHost.WaitForText("Felt roll bearing");
            var mergeVm = (MergeLubricatorsVM)merge.BindingContext;
            // only entries without MAC address are offered
            Assert.All(mergeVm.Lubricators, l => Assert.True(string.IsNullOrEmpty(l.Id)));
            // The answer is queued before the tap, because the tap raises the confirmation that it
            // answers.
            Screen.AnswerNext("Accept");
            mergeVm.LubricatorTappedCommand.Execute(new ItemTappedEventArgs(null, mergeVm.Lubricators.Single(l => l.ZalvevelAppId == unlinked.Id), 0));

            AppHost.WaitFor<LubricatorDetailPage>();
            AppHost.WaitForText(unlinked.Point);
            // After the merge the list item for the local address shows the server entry's point.
            Assert.Equal(unlinked.Point, listVm.Lubricators.First(l => l.Id == mac).Point);
            // The server entry with Id 2 now carries the local MAC address.
            Assert.Equal(2, OnServer(mac)?.Id);
            Assert.Equal(2, LubricatorAccess.Shared.Get(mac).ZalvevelAppId);
            // The merged entry is no longer offered as unlinked.
            Assert.DoesNotContain(LubricatorAccess.Shared.GetAllUnlinkedLubricators(), l => l.ZalvevelAppId == unlinked.Id);
        }

        [Fact]
        public void LogOut_FromMorePage_DropsKeyAndShowsLogin()
        {
            var list = StartInArea("12");
            // Kept so the last assertion can check that the server dropped exactly this key.
            string apiKey = UserDataAccess.GetUser.UserModel.ApiKey;
            // The second tab holds the More page inside a navigation page.
            var more = (MorePage)((NavigationPage)((TabPage)list.Parent.Parent).Children[1]).RootPage;

            ((MenuPageVM)more.BindingContext).LogoutTappedCommand.Execute(null);

            AppHost.WaitFor<LoginDialog>();
            // Logging out removes the stored user.
            Assert.Null(UserDataAccess.GetUser.UserModel);
            Assert.DoesNotContain(apiKey, AppHost.Server.Store.ApiKeys);
        }

        #region failed replies with a JSON body

        /// <summary>
        /// Gives the client null both as the current key and from authenticating, so these tests
        /// need no login.
        /// </summary>
        private sealed class NoApiKey : IZalvevelApiKeyProvider
        {
            public string CurrentApiKey => null;

            public Task<string> AuthenticateAsync(CancellationToken cancellationToken) => Task.FromResult<string>(null);
        }

        /// <summary>
        /// What the web client throws for a 400 reply with the JSON body, from a server on
        /// 127.0.0.1 that answers one request so.
        /// </summary>
        private static Exception FailedReply(string body)
        {
            // Port 0 lets the system pick a free port; the listener is stopped again at once so
            // HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            using (var listener = new HttpListener())
            using (var client = new ZalvevelApiClient(SynchronizationManager.CultureInfoProvider, new Uri(url), new NoApiKey()))
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Answers only the first request, and only after the client has sent it.
                listener.GetContextAsync().ContinueWith(request =>
                {
                    var response = request.Result.Response;
                    var bytes = Encoding.UTF8.GetBytes(body);
                    response.StatusCode = 400;
                    response.ContentType = "application/json";
                    // The length is set before writing so the reply has a fixed body size.
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response sends it to the client.
                    response.Close();
                });
                // Record.Exception returns what was thrown, or null; GetResult rethrows the
                // client's own exception and not an AggregateException.
                return Record.Exception(() => client.GetUserServerTimeAsync().GetAwaiter().GetResult());
            }
        }

        [Fact]
        public void FailedReply_ReportsStatusAndReason_OrTheFirstFieldMessage()
        {
            // A JSON body with a plain error field and a body that is not JSON at all both leave
            // the message as the HTTP reason phrase.
            foreach (var body in new[] { "{\"error\":\"Invalid input\"}", "Invalid input" })
            {
                var failed = Assert.IsType<ZalvevelApiResponseException>(FailedReply(body));
                Assert.Equal((HttpStatusCode.BadRequest, "Bad Request"), (failed.HttpStatusCode, failed.Message));
            }

            // A reply in the ModelState shape with one field message for mac_addr.
            var error = FailedReply("{\"Response\":{\"GeneralMessages\":[],\"FieldMessages\":[{\"ModelState\":{\"mac_addr\":[{\"Text\":\"MAC address is taken\",\"MsgId\":\"E17\"}]}}]}}");

            // The message starts with the first field message's text and its id, joined by a dash.
            Assert.StartsWith("MAC address is taken-E17", error.Message);
        }

        #endregion

        [Fact]
        public void Synchronize_WhenServerRefusesStoredLogin_ReturnsToLogin()
        {
            Restart(() =>
            {
                AppHost.StoreUser(loggedIn: true);
                // the password was changed on the web since
                UserDataAccess.GetUser.UserModel.Password = "old password";
                UserDataAccess.SaveUser();
            });

            // The start's synchronization fails to log in and the app goes back to the login
            // dialog.
            AppHost.WaitFor<LoginDialog>();
            Assert.Contains(Screen.Dialogs, d => d.Message == "Your session has expired. Please log in again.");
            // The refused login also removes the stored user.
            Assert.Null(UserDataAccess.GetUser.UserModel);
        }
    }
}
