using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Bluetooth;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Frontend;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

// The folder's name would hide the type Lubricator from the other tests.
namespace norvilor.Tests.LubricatorJobs
{
    /// <summary>
    /// The jobs on one lubricator, from a tap in the list through the detail page and its dialogs,
    /// against the lubricators the device stand-in plays. The lubricator answers every request,
    /// but the app sends the next one only after its own 4 s wait, so the tests connect seldom and
    /// run several jobs in a row.
    /// </summary>
    public class LubricatorJobTests
    {
        /// <summary>
        /// Linked to the server's user application 1 in area 11; PIN 1234.
        /// </summary>
        const string Linked = "0C-1A-2B-3C-4D-01";

        /// <summary>
        /// Long enough for a run of requests, each sent after the app's 4 s wait.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(45);

        [Fact]
        public void Details_AreReadFromTheDevice_EditedWithPinAndLocation_AndDisconnectedOnLeaving()
        {
            var played = Played(Linked);
            var (lubricant, point) = (played.Lubricant, played.Point);
            // As after a start of the app: no PIN entered yet.
            DataTransfer.Instance.Pin = "0000";
            try
            {
                var vm = OpenDetail(Linked);
                var page = Screen.CurrentPage;
                // The version appears only once the device has been read.
                AppHost.WaitForText("1.4");
                Assert.Contains(lubricant, Screen.VisibleTexts(page));
                Assert.Contains(ResourceLoader.Instance["Lubricator_ConnectionState_Connected"], Screen.VisibleTexts(page));
                Assert.Equal("1.4", LubricatorAccess.Shared.Get(Linked).ConnectionData.SwVersion);

                // Three wrong PINs block PIN entry, and the change is dropped.
                EditLubricant(vm, "Gear oil");
                // The third wrong PIN brings the block notice.
                EnterPin("9999");
                EnterPin("9999");
                EnterPin("9999");
                // Matched against the notice with 60 formatted in, as the app formats it.
                Until(() => Screen.Dialogs.Any(d => d.Message == string.Format(ResourceLoader.Instance["SetPinDialog_PinBlocked"], 60)), "no block notice");
                // The page falls back to the device's lubricant.
                Until(() => vm.ConnectionData.Lubricant == lubricant, "change still shown");
                Assert.Equal(lubricant, played.Lubricant);

                // Once the block has ended, the PIN remembered from before is refused and the
                // right one is asked for.
                played.BlockedUntil = null;
                EditLubricant(vm, "Gear oil");
                // The request title shows the invalid-PIN prompt; 1234, the right PIN, is entered.
                Assert.Equal(ResourceLoader.Instance["SetPinDialog_InvalidPinTitle"], EnterPin("1234"));
                // Written both to the device and to the store.
                Until(() => played.Lubricant == "Gear oil" && LubricatorAccess.Shared.Get(Linked).ConnectionData.Lubricant == "Gear oil", "lubricant not set");

                vm.EditPlantAreaPointCommand.Execute(null);
                var editor = WaitForDialog<PAPEditor>();
                // The last picker takes the point; a new name is created there.
                CreateNew(Descendants(editor).OfType<Picker>().Last(), "Non-drive-side bearing");
                vm.EditPlantAreaPointActionCommand.Execute(null);
                Until(() => played.Point == "Non-drive-side bearing" && LubricatorAccess.Shared.Get(Linked).Point == "Non-drive-side bearing", "point not set");
                Until(() => Screen.CurrentPage == page, "location editor not closed");
                AppHost.WaitForText("Non-drive-side bearing");

                // Leaving the detail page disconnects, both on the device and in the store.
                page.Navigation.PopAsync();
                Until(() => !played.IsConnected && LubricatorAccess.Shared.Get(Linked).ConnectionState == LubricatorConnectionState.NotConnected, "still connected");
            }
            finally
            {
                played.Lubricant = lubricant;
                played.Point = point;
                played.BlockedUntil = null;
            }
        }

        [Fact]
        public void SwitchOffAndOn_Identify_Purge_History_AndAMalformedFrameEndsTheConnection()
        {
            var played = Played(Linked);
            var step = BluetoothDeviceStandIn.PurgeStepInterval;
            // Short steps, so a purge ends well within the time-out; the former value is restored
            // in the finally.
            BluetoothDeviceStandIn.PurgeStepInterval = TimeSpan.FromMilliseconds(200);
            try
            {
                var vm = OpenDetail(Linked);
                var page = Screen.CurrentPage;
                Until(() => vm.IsConnected && vm.OnOffBtnEnabled, "not connected");

                // The same command switches off and then on, once confirmed each time.
                SwitchOnOff(vm);
                Until(() => played.Status == LubricatorStatusFlags.OFF && vm.DeviceStateIcon == "OFF.png" && vm.OnOffImage == "On_Off_green.png", "not switched off");
                Until(() => LubricatorAccess.Shared.Get(Linked).ConnectionData.DeviceState == LubricatorStatus.OFF, "off not stored");
                SwitchOnOff(vm);
                Until(() => played.Status == LubricatorStatusFlags.Ok && vm.DeviceStateIcon == "OK.png" && vm.OnOffImage == "On_Off_red.png", "not switched on");

                // Counts are taken before each action, as earlier tests may have raised them.
                var identified = played.IdentifyCount;
                vm.IdentifyTappedCommand.Execute(null);
                Until(() => played.IdentifyCount == identified + 1, "not identified");

                var purges = played.NumberPurges;
                vm.PurgeTappedCommand.Execute(null);
                var purgeVM = (PurgeDialogVM)WaitForDialog<PurgeDialog>().BindingContext;
                purgeVM.StartPurgeCommand.Execute(null);
                Until(() => played.PurgeState == LubricatorPurgeState.Finished && played.NumberPurges == purges + 1, "not purged");
                AppHost.WaitForText(ResourceLoader.Instance["PurgeState_Finish"]);
                // The first image button on the purge dialog leads back to the detail page.
                Descendants(Screen.CurrentPage).OfType<ImageButton>().First().SendClicked();
                Until(() => Screen.CurrentPage == page && vm.ConnectionData.NumberPurges == purges + 1, "purge count not shown");

                vm.HistoryTappedCommand.Execute(null);
                var historyVM = (LubricatorHistoryPageVM)AppHost.WaitFor<LubricatorHistoryPage>().BindingContext;
                Assert.Equal(LubricatorAccess.Shared.GetAllHistoricVersionsForLubricator(vm.Lubricator).Count(), historyVM.LubricatorHistory.Count);
                // A version read over a connection, which carries the point shown below.
                var version = historyVM.LubricatorHistory.First(h => h.Lubricator.Source == Lubricator.DataSource.Connection);
                historyVM.LubricatorHistoryItemTappedCommand.Execute(new ItemTappedEventArgs(null, version, 0));
                var detail = AppHost.WaitFor<LubricatorHistoryDetailPage>();
                Assert.Contains(version.LubricatorReceivedDate + " " + version.LubricatorReceivedTime, Screen.VisibleTexts(detail));
                Assert.Contains(version.Lubricator.ConnectionData.Point, Screen.VisibleTexts(detail));
                detail.Navigation.PopAsync();
                // Both pages are left, so the detail page reconnects.
                AppHost.WaitFor<LubricatorHistoryPage>().Navigation.PopAsync();

                // Back on the detail page, which connects again.
                Until(() => Screen.CurrentPage == page && vm.IsConnected, "not connected again");
                // A frame the app cannot read must show the communication error and drop the
                // connection.
                Assert.True(played.SendToApp(Encoding.ASCII.GetBytes("HellopermaZZ000000")));
                Until(() => Screen.Dialogs.Any(d => d.Message == ResourceLoader.Instance["CommunicationErrorDialogMessage"]) && !played.IsConnected, "connection kept");
                page.Navigation.PopAsync();
            }
            finally
            {
                BluetoothDeviceStandIn.PurgeStepInterval = step;
            }
        }

        [Fact]
        public void ConnectionLoss_WhileFramesAreRead_LeavesNoFrameBegunForTheNextConnection()
        {
            // Connects through the adapter directly, once the lubricator is heard.
            Item(Start(), i => i.Id == Linked && i.IsReceiving);
            var adapter = CommunicationManager.Instance.ComAdapter;
            adapter.ConnectToLubricator(Linked);
            Until(() => DataTransfer.Instance.ConnectionData.SwVersion == "1.4", "connection data not read");
            System.Threading.Thread.Sleep(1000);

            // Set when the connection is reported lost.
            var lost = new System.Threading.ManualResetEventSlim();
            EventHandler<LubricatorConnectionState> connectionChanged = (sender, state) =>
            {
                if (state == LubricatorConnectionState.NotConnected)
                {
                    lost.Set();
                }
            };
            // The connection ends while an Ack is handled; a frame begun after it in the same
            // packet belongs to the connection lost.
            EventHandler<BTCommand> ackReceived = (sender, command) =>
            {
                // Only the first Ack disconnects. It waits up to 2 s for the loss, so the rest of
                // the packet is handled after it.
                if (!lost.IsSet)
                {
                    adapter.DisconnectLubricator();
                    lost.Wait(TimeSpan.FromSeconds(2));
                }
            };
            // Subscribed only after the loss, so errors from the first packet do not count.
            var errors = new List<Exception>();
            EventHandler<Exception> communicationError = (sender, error) => errors.Add(error);
            CommunicationManager.Instance.ConnectionChanged += connectionChanged;
            DataTransfer.Instance.AckReceivedEvent += ackReceived;
            try
            {
                // A whole frame, then the start of another in the same packet.
                DataTransfer.Instance.HandleIncomingData(Encoding.ASCII.GetBytes("HellopermaFF000000" + "Hellope"));
                Assert.True(lost.Wait(Timeout), "connection not lost");

                DataTransfer.Instance.CommunicationError += communicationError;
                // A whole frame as the next connection's first: no error means the begun frame was
                // dropped.
                DataTransfer.Instance.HandleIncomingData(Encoding.ASCII.GetBytes("HellopermaFF000000"));
            }
            finally
            {
                // The singletons' events are cleared, so later tests see no handlers; removing one
                // never added does nothing.
                CommunicationManager.Instance.ConnectionChanged -= connectionChanged;
                DataTransfer.Instance.AckReceivedEvent -= ackReceived;
                DataTransfer.Instance.CommunicationError -= communicationError;
            }

            Assert.Empty(errors);
            Until(() => !Played(Linked).IsConnected, "still connected");
        }

        [Fact]
        public void UnconfiguredLubricator_AfterAnother_IsConfiguredWithPinLocationAndPeriod()
        {
            // A lubricator of its own, so that the one the data file plays stays unconfigured.
            var played = new PlayedLubricator { Address = "C4:7F:51:0A:10:7E", Type = LubricatorDrive.STAR, Canister = LubricatorCanister.LC250, RemainingVolume = 250, Status = LubricatorStatusFlags.OFF, SwVersion = "2.1" };
            // Removed in the finally, so other tests never see it.
            BluetoothDeviceStandIn.Lubricators.Add(played);
            try
            {
                // First the linked lubricator, whose lubricant the new one does not have.
                var listVM = Start();
                var linked = OpenDetail(listVM, Linked);
                Until(() => linked.ConnectionData.Lubricant != null, "no data");
                Screen.CurrentPage.Navigation.PopAsync();
                // The linked one is fully disconnected before the new one connects.
                Until(() => !Played(Linked).IsConnected, "still connected");

                // An unconfigured lubricator opens the configuration dialog first.
                var vm = OpenDetail(listVM, "C4-7F-51-0A-10-7E");
                var dialog = WaitForDialog<InitLubConfigDialog>();
                var pickers = Descendants(dialog).OfType<Picker>().ToList();
                // The first three pickers take plant, area and point, as the stored values below
                // show.
                CreateNew(pickers[0], "Hall 7");
                CreateNew(pickers[1], "Line 2");
                CreateNew(pickers[2], "Gearbox");
                // The first entry whose MaxLength is not 4 takes the run time value 3, checked
                // below as RuntimeValue.
                Descendants(dialog).OfType<Entry>().First(e => e.MaxLength != 4).Text = "3";
                pickers[3].SelectedItem = RunTimeBaseUnit.MONTHS;
                dialog.FindByName<Entry>("PinValue").Text = "2468";
                ((InitLubConfigDialogVM)dialog.BindingContext).InitConfigCommand.Execute(null);

                Until(() => played.Pin == "2468" && played.Point == "Gearbox" && played.RuntimeUnit == LubricatorRuntimeUnit.MONTHS && played.RuntimeValue == 3, "not configured");
                Until(() => Screen.CurrentPage is LubricatorDetailPage && vm.ConnectionData.LubricationSystem == LubricatorType.STAR, "still unconfigured");
                AppHost.WaitForText("Gearbox");
                var stored = LubricatorAccess.Shared.Get("C4-7F-51-0A-10-7E");
                // Area 11 comes from the user; the lubricant stays null, so nothing came over from
                // the linked one.
                Assert.Equal(("11", "Hall 7", "Line 2", null), (stored.CustomerAreaId, stored.Plant, stored.Area, stored.ConnectionData.Lubricant));
                Screen.CurrentPage.Navigation.PopAsync();
                Until(() => !played.IsConnected, "still connected");
            }
            finally
            {
                BluetoothDeviceStandIn.Lubricators.Remove(played);
            }
        }

        [Fact]
        public void ListItems_InConflict_Unlinked_OfAnotherArea_OrOutOfReach_ShowTheirNotices()
        {
            string inConflict = "C4-7F-51-0A-20-01", outOfReach = "C4-7F-51-0A-20-02";
            var listVM = Start(() =>
            {
                // Synchronized just now, so no synchronization at the start sends and retrieves
                // (and so renews) the stored lubricators.
                SynchronizationManager.SettingsProvider.SaveSettings(null, new SynchronizationSettings { LastRetrieveIncludingPicturesTimestamp = DateTime.UtcNow });
                Store(inConflict, "Conflict point", c => c.InConflict = true);
                Store(null, "Unlinked point", c => c.ZalvevelAppId = 9001);
                Store(outOfReach, "Far point", c => { });
            });

            Tap(listVM, Item(listVM, i => i.Id == inConflict));
            Until(() => Screen.Dialogs.Any(d => d.Message == ResourceLoader.Instance["Lubricator_InConflict_Message"]), "no conflict notice");
            Tap(listVM, Item(listVM, i => i.Point == "Unlinked point"));
            Until(() => Screen.Dialogs.Any(d => d.Message == ResourceLoader.Instance["Lubricator_Unlinked_Message"]), "no unlinked notice");

            // Configured, but not in the user's area.
            Tap(listVM, Item(listVM, i => i.Id == "C4-7F-51-0A-10-01" && i.IsReceiving));
            var notice = WaitForDialog<ConfirmUnconnectableDialog>();
            AppHost.WaitForText(ResourceLoader.Instance["ConfirmUnconnectalbleDialog_Content"]);
            ((ConfirmUnconnectableDialogVM)notice.BindingContext).ConfirmUnconnectableCmd.Execute(null);
            AppHost.WaitFor<LubricatorListPage>();

            var far = Item(listVM, i => i.Id == outOfReach);
            // Not played, so it has no signal.
            Assert.Equal("Signal_no.png", far.SignalStrength);
            Tap(listVM, far);
            var vm = (LubricatorDetailPageVM)AppHost.WaitFor<LubricatorDetailPage>().BindingContext;
            AppHost.WaitForText("Far point");
            // Runs all pending work, so any connection attempt has begun before the check.
            Screen.Drain(AppHost.Timeout);
            Assert.False(vm.IsConnecting || vm.IsConnected);
            Assert.Contains(ResourceLoader.Instance["Lubricator_ConnectionState_NotConnected"], Screen.VisibleTexts(Screen.CurrentPage));
            Screen.CurrentPage.Navigation.PopAsync();
            AppHost.WaitFor<LubricatorListPage>();
        }

        [Fact]
        public void Connection_ThatIsNeverAnswered_TimesOutAndOffersARetry()
        {
            var played = new PlayedLubricator { Address = "C4:7F:51:0A:10:7F", Type = LubricatorDrive.STAR, Canister = LubricatorCanister.LC250, Pin = "1234" };
            BluetoothDeviceStandIn.Lubricators.Add(played);
            try
            {
                // Stored in the user's area, so the page may connect to it.
                var listVM = Start(() => Store("C4-7F-51-0A-10-7F", "Silent point", c => { }));
                var item = Item(listVM, i => i.Id == "C4-7F-51-0A-10-7F" && i.IsReceiving);
                // Silenced only once listed as receiving, so the scan still finds it.
                played.Answers = false;
                Tap(listVM, item);
                var vm = (LubricatorDetailPageVM)AppHost.WaitFor<LubricatorDetailPage>().BindingContext;
                Until(() => vm.IsConnecting, "not connecting");

                // The page gives up after 15 s, the Bluetooth watchdog only later.
                Assert.True(Screen.RunUntil(() => Screen.Dialogs.Any(d => d.Message == ResourceLoader.Instance["Bluetooth_Connection_failed"] && d.Buttons.Contains(ResourceLoader.Instance["Accept"])), TimeSpan.FromSeconds(20)), "no connection failure notice");
                Assert.False(vm.IsConnected || played.IsConnected);
                Screen.CurrentPage.Navigation.PopAsync();
                Until(() => LubricatorAccess.Shared.Get("C4-7F-51-0A-10-7F").ConnectionState == LubricatorConnectionState.NotConnected, "still connecting");
            }
            finally
            {
                BluetoothDeviceStandIn.Lubricators.Remove(played);
            }
        }

        [Fact]
        public void Connection_ThatIsNeverAnswered_IsRetriedOnceAndThenGivenUp()
        {
            var played = new PlayedLubricator { Address = "C4:7F:51:0A:10:7D", Type = LubricatorDrive.STAR, Canister = LubricatorCanister.LC250, Pin = "1234", Answers = false };
            BluetoothDeviceStandIn.Lubricators.Add(played);
            // Time-outs (true) and the states reported, as they come.
            var reported = new List<(DateTime At, object What)>();
            // Only time-outs reported true are kept.
            EventHandler<bool> timedOut = (s, e) => { if (e) lock (reported) reported.Add((DateTime.UtcNow, e)); };
            EventHandler<LubricatorConnectionState> changed = (s, e) => { lock (reported) reported.Add((DateTime.UtcNow, e)); };
            try
            {
                // The adapter the app started with, as the detail page connects through it.
                Start(() => Store("C4-7F-51-0A-10-7D", "Quiet point", c => { }));
                CommunicationManager.Instance.ConnectionTimeout += timedOut;
                CommunicationManager.Instance.ConnectionChanged += changed;
                // Connects through the adapter alone, with no page to give up first.
                CommunicationManager.Instance.ComAdapter.ConnectToLubricator("C4-7F-51-0A-10-7D");

                // The watchdog runs out after 20 s, the retry starts 10 s later and runs out
                // after 20 s more; then the lubricator is reported not connected at once.
                Func<List<(DateTime At, object What)>> afterSecondTimeout = () =>
                {
                    // Locked, as the handlers add from other threads. The result starts at the
                    // second time-out.
                    lock (reported)
                        return reported.SkipWhile(r => !(r.What is true)).Skip(1).SkipWhile(r => !(r.What is true)).ToList();
                };
                // 75 s covers 20 + 10 + 20 s with room to spare.
                Assert.True(Screen.RunUntil(() => afterSecondTimeout().Any(r => r.What is LubricatorConnectionState.NotConnected), TimeSpan.FromSeconds(75)), "not given up");
                var given = afterSecondTimeout();
                // Under 5 s from the second time-out to not connected, so no third attempt came.
                Assert.True(given.First(r => r.What is LubricatorConnectionState.NotConnected).At - given[0].At < TimeSpan.FromSeconds(5), "retried again");
                Assert.Equal(LubricatorConnectionState.NotConnected, LubricatorAccess.Shared.Get("C4-7F-51-0A-10-7D").ConnectionState);
            }
            finally
            {
                CommunicationManager.Instance.ConnectionTimeout -= timedOut;
                CommunicationManager.Instance.ConnectionChanged -= changed;
                BluetoothDeviceStandIn.Lubricators.Remove(played);
            }
        }

        [Fact]
        public void SimulatedLubricator_DetailsAreShownAndEdited()
        {
            var listVM = Start();
            // The Bluetooth adapter is put back in the finally.
            CommunicationManager.Instance.SwitchComAdapterTo(FakeAdapter.Instance);
            // One with a PIN, which the simulator shows as configured.
            var fake = Enumerable.Range(0, 10).Select(i => FakeAdapter.Instance.GenerateNewFakeLubricator(true, false)).First(f => !f.InConflict);
            try
            {
                // The scan lists the simulated lubricators.
                FakeAdapter.Instance.StartScanForLubricators();
                Tap(listVM, Item(listVM, i => i.Id == fake.Id && i.IsReceiving));
                var vm = (LubricatorDetailPageVM)AppHost.WaitFor<LubricatorDetailPage>().BindingContext;
                Until(() => vm.IsConnected, "not connected");
                AppHost.WaitForText(fake.ConnectionData.Point);

                EditLubricant(vm, "Simulated oil");
                Until(() => FakeLubricatorAccess.Shared.GetAll().Single(f => f.Id == fake.Id).ConnectionData.Lubricant == "Simulated oil", "not stored");
                AppHost.WaitForText("Simulated oil");
                // An empty SelectedValue shows the save has ended, before the next edit begins.
                Until(() => vm.SelectedValue == string.Empty, "save not finished");

                // A temperature beyond the device's range is refused with the app's notice, and the
                // editor stays open for another value.
                vm.EditDialogActionCommand.Execute(ResourceLoader.Instance["Lubricator_MaxTemperature"]);
                WaitForDialog<norvilor.BTApp.Frontend.Dialogs.Editor>();
                // Out of range, so refused with the app's notice.
                vm.EditNumericvalue = "200";
                vm.SaveDialogActionCommand.Execute(null);
                Until(() => Screen.Dialogs.Any(d => d.Message == ResourceLoader.Instance["LubricatorDeviceState_Info4"]), "no range notice");
                vm.EditNumericvalue = "70";
                vm.SaveDialogActionCommand.Execute(null);
                Until(() => FakeLubricatorAccess.Shared.GetAll().Single(f => f.Id == fake.Id).ConnectionData.MaxTemperature == 70, "temperature not stored");
                // The page waited for the connection while the simulator connected: no failure notice follows.
                Assert.False(Screen.RunUntil(() => Screen.Dialogs.Any(d => d.Message == ResourceLoader.Instance["Bluetooth_Connection_failed"]), TimeSpan.FromSeconds(16)), "connection failure notice");
                Screen.CurrentPage.Navigation.PopAsync();
                Until(() => fake.ConnectionState == LubricatorConnectionState.NotConnected, "still connected");
            }
            finally
            {
                FakeAdapter.Instance.RemoveFakeLubricator(fake);
                CommunicationManager.Instance.SwitchComAdapterTo(new norvilor.BTApp.Foundation.BluetoothAdapter());
            }
        }

        [Fact]
        public void Lubricator_ChangedInStore_KeepsItsFormerVersionAndItsLocation()
        {
            Start();
            // A point renamed only in its case stays in use.
            Store("C4-7F-51-0A-30-01", "oil feed", c => { });
            var renamed = Lubricator.Clone(LubricatorAccess.Shared.Get("C4-7F-51-0A-30-01"));
            renamed.ConnectionData.Point = "Oil Feed";
            LubricatorAccess.Shared.InsertOrReplace(renamed);
            Assert.True(LubricatorAccess.Shared.IsLocationAlreadyInUse("11", "Plant", "Area", "Oil Feed"));

            // Without a customer area, as one that broadcast and was configured, until the user's
            // area is given to the very object the store returned, as the location editor does.
            Store("C4-7F-51-0A-30-02", "Dosing point", c => c.CustomerAreaId = null);
            var lubricator = LubricatorAccess.Shared.Get("C4-7F-51-0A-30-02");
            // The same object the store returned, so the area is set on it before it is written
            // back.
            lubricator.CustomerAreaId = "11";
            LubricatorAccess.Shared.InsertOrReplace(lubricator);

            // The former version, without an area, is kept as not latest.
            Assert.Contains(LubricatorAccess.Shared.GetAllHistoricVersionsForLubricator(lubricator), l => !l.IsLatest && l.CustomerAreaId == null);
            Assert.True(LubricatorAccess.Shared.IsLocationAlreadyInUse("11", "Plant", "Area", "Dosing point"));
            // A null area matches no location in use.
            Assert.False(LubricatorAccess.Shared.IsLocationAlreadyInUse(null, "Plant", "Area", "Dosing point"));
        }

        static PlayedLubricator Played(string id) =>
            BluetoothDeviceStandIn.Lubricators.First(l => l.Address == id.Replace('-', ':'));

        /// <summary>
        /// Starts the app with the demo user in area 11, storing first what before stores.
        /// </summary>
        static LubricatorListPageVM Start(Action before = null)
        {
            BluetoothDeviceStandIn.Enabled = true;
            AppHost.Start();
            // Waits for the synchronization first, as replacing the user during one may log it
            // out.
            Until(() => !SynchronizationManager.IsRunning, "synchronization still running");
            AppHost.StoreUser(loggedIn: true);
            // Runs between the starts, so the second start finds what it stores.
            before?.Invoke();
            AppHost.Start();
            Until(() => !SynchronizationManager.IsRunning && Screen.CurrentPage is LubricatorListPage, "synchronization still running");
            return (LubricatorListPageVM)Screen.CurrentPage.BindingContext;
        }

        /// <summary>
        /// A configured lubricator of area 11 as a synchronization stores it, last heard a minute
        /// ago.
        /// </summary>
        static void Store(string id, string point, Action<Lubricator> change)
        {
            var lubricator = new Lubricator
            {
                UId = Guid.NewGuid().ToString(),
                Id = id,
                CustomerAreaId = "11",
                IsLatest = true,
                Source = Lubricator.DataSource.ZALVEVEL,
                TimeReceivedUtc = DateTime.UtcNow.AddMinutes(-1),
                BroadcastData = new LubricatorBroadcastData { LubricatorId = id, Drive = LubricatorType.STAR, CanisterSize = LubricatorCanisterType.LC250, RunTimeBase = RunTimeBaseUnit.MONTHS, RunTimeValue = 3, Status = LubricatorStatus.Ok },
                ConnectionData = new LubricatorConnectionData { MacAddress = id, Plant = "Plant", Area = "Area", Point = point }
            };
            // The change is applied before storing, so no unchanged version is kept.
            change(lubricator);
            LubricatorAccess.Shared.InsertOrReplace(lubricator);
        }

        static LubricatorListItemVM Item(LubricatorListPageVM listVM, Func<LubricatorListItemVM, bool> match)
        {
            LubricatorListItemVM item = null;
            // The assignment keeps the found item; the list may still be null while it loads.
            Until(() => (item = listVM.Lubricators?.FirstOrDefault(match)) != null, "not listed");
            return item;
        }

        static void Tap(LubricatorListPageVM listVM, LubricatorListItemVM item) =>
            listVM.LubricatorTappedCommand.Execute(new ItemTappedEventArgs(null, item, 0));

        static LubricatorDetailPageVM OpenDetail(string id) => OpenDetail(Start(), id);

        static LubricatorDetailPageVM OpenDetail(LubricatorListPageVM listVM, string id)
        {
            // Only an item that is heard and allowed to connect opens a connection.
            Tap(listVM, Item(listVM, i => i.Id == id && i.IsReceiving && i.IsConnectionAllowed));
            return (LubricatorDetailPageVM)AppHost.WaitFor<LubricatorDetailPage>().BindingContext;
        }

        static void EditLubricant(LubricatorDetailPageVM vm, string lubricant)
        {
            vm.EditDialogActionCommand.Execute(ResourceLoader.Instance["Lubricator_Lubricant"]);
            WaitForDialog<norvilor.BTApp.Frontend.Dialogs.Editor>();
            vm.Editvalue = lubricant;
            vm.SaveDialogActionCommand.Execute(null);
        }

        /// <summary>
        /// Enters the PIN in the PIN dialog; returns the request the dialog showed.
        /// </summary>
        static string EnterPin(string pin)
        {
            var dialog = WaitForDialog<EnterPINDialog>();
            var request = ((SetPinDialogVM)dialog.BindingContext).Content;
            dialog.FindByName<Entry>("PinValue").Text = pin;
            dialog.FindByName<Button>("saveButton").SendClicked();
            // Waits until no dialog page is shown, so the next wait finds a new dialog.
            Until(() => !(Screen.CurrentPage is DialogContentPage), "PIN dialog not closed");
            return request;
        }

        static void SwitchOnOff(LubricatorDetailPageVM vm)
        {
            vm.OnOffTappedCommand.Execute(null);
            ((ConfirmOnOffDialogVM)WaitForDialog<ConfirmOnOffDialog>().BindingContext).ConfirmOnOffCmd.Execute(null);
            Until(() => !(Screen.CurrentPage is DialogContentPage), "on/off dialog not closed");
        }

        /// <summary>
        /// Picks the last entry, "create new", and names the new entry.
        /// </summary>
        static void CreateNew(Picker picker, string name)
        {
            // The last item is "create new".
            picker.SelectedIndex = picker.Items.Count - 1;
            var dialog = WaitForDialog<CreateNew>();
            dialog.FindByName<Entry>("NewField").Text = name;
            dialog.FindByName<Button>("OkButton").SendClicked();
            Until(() => picker.SelectedItem as string == name, "new entry not picked");
        }

        static T WaitForDialog<T>() where T : DialogView
        {
            // A dialog is the content of the scroll view named dialogContentView on a dialog page;
            // otherwise null.
            Func<T> shown = () => (Screen.CurrentPage as DialogContentPage)?.FindByName<ScrollView>("dialogContentView").Content as T;
            // On failure the message lists what the screen showed.
            Until(() => shown() != null, $"{typeof(T).Name} not shown; shown: {string.Join(" | ", Screen.VisibleTexts(Screen.CurrentPage))}");
            return shown();
        }

        static void Until(Func<bool> condition, string message) =>
            Assert.True(Screen.RunUntil(condition, Timeout), message);

        /// <summary>
        /// Pre-order, as in the app tests.
        /// </summary>
        static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => new[] { child }.Concat(Descendants(child)));
    }
}
