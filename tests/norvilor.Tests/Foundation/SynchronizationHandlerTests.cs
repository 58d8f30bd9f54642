/*
 * Tests the mapping of a lubricator to a user application of the web service and back through a
 * fixed set of master data. It also covers the incompatible case where the master data has no
 * entry for the canister's volume, and checks that a simulated synchronization stops reporting
 * while the app is suspended and finishes once it resumes. The first two tests each build their
 * own handler. The third works on the static lifetime state of SynchronizationManager, so it
 * resumes the app both before and after its run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Models;
using norvilor.BTApp.Foundation.Models;
using Xunit;

namespace norvilor.Tests.Foundation
{
    /// <summary>
    /// The mapping between a lubricator and the web service's user application through the master
    /// data.
    /// </summary>
    public class SynchronizationHandlerTests
    {
        // product family STAR (abas 4001) with drive unit 11, periods of 180 and 91 days and a
        // 250 cm3 volume
        private static readonly ZalvevelMasterData MasterData = new ZalvevelMasterData(
            new[] { new PmProductFamily { Id = 1, AbasNum = 4001 } },
            new[] { new PmDriveUnit { Id = 11 } },
            new[] { new PmPeriod { Id = 21, Days = 180 }, new PmPeriod { Id = 22, Days = 91 } },
            new[] { new PmVolume { Id = 31, Volume = 250 } },
            new[] { new PmProductFamilyDriveUnitRelation { PmProductFamilyId = 1, PmDriveUnitId = 11 } },
            new[] { new PmProductFamilyPeriodRelation { PmProductFamilyId = 1, PmPeriodId = 21 }, new PmProductFamilyPeriodRelation { PmProductFamilyId = 1, PmPeriodId = 22 } },
            new[] { new PmProductFamilyVolumeRelation { PmProductFamilyId = 1, PmVolumeId = 31 } });

        /// <summary>
        /// A STAR lubricator with six months of run time and the given canister, stored as if from
        /// a connection in customer area 7; the area comes back as the application's account id.
        /// </summary>
        private static Lubricator StarLubricator(LubricatorCanisterType canisterSize) => new Lubricator
        {
            Id = "AB-12-CD-34-EF-56",
            CustomerAreaId = "7",
            Source = Lubricator.DataSource.Connection,
            TimeReceivedUtc = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc),
            BroadcastData = new LubricatorBroadcastData
            {
                Drive = LubricatorType.STAR,
                CanisterSize = canisterSize,
                RunTimeBase = RunTimeBaseUnit.MONTHS,
                RunTimeValue = 6
            },
            ConnectionData = new LubricatorConnectionData { Plant = "Plant 1", Area = "Hall 2", Point = "Pump 3" }
        };

        [Fact]
        public void Lubricator_IsMappedToUserApplicationAndBack()
        {
            var handler = new SynchronizationHandler();

            // STAR maps to family 1 with drive unit 11, the LC250 canister to volume 31, and six
            // months to period 21, the 180-day entry of the master data.
            var app = handler.BuildUserApplication(StarLubricator(LubricatorCanisterType.LC250), MasterData);
            // Feeds the built application back as a resolved record with id 5, so the reverse
            // mapping has to recover the lubricator from the master data ids alone.
            var lubricator = handler.BuildLubricator(new ResolvedUserApplication
            {
                Id = 5,
                MacAddress = app.MacAddress,
                AccountId = app.AccountId,
                ProductFamilyId = app.ProductFamilyId,
                DriveUnitId = app.DriveUnitId,
                PeriodId = app.PeriodId,
                VolumeId = app.VolumeId,
                Point = app.Point,
                LastConnection = app.LastConnection
            }, null, MasterData);

            // Each id is the single matching entry of the master data, and the account id carries
            // the customer area "7".
            Assert.Equal((1, 11, 21, 31, "7"), (app.ProductFamilyId, app.DriveUnitId, app.PeriodId, app.VolumeId, app.AccountId));
            Assert.Equal("AB-12-CD-34-EF-56", lubricator.Id);
            Assert.Equal(5, lubricator.ZalvevelAppId);
            Assert.Equal(LubricatorType.STAR, lubricator.BroadcastData.Drive);
            // The volume id 31 maps back to the LC250 canister, and period 21 maps back to six
            // months.
            Assert.Equal(LubricatorCanisterType.LC250, lubricator.BroadcastData.CanisterSize);
            Assert.Equal((RunTimeBaseUnit?)RunTimeBaseUnit.MONTHS, lubricator.BroadcastData.RunTimeBase);
            Assert.Equal(6, lubricator.BroadcastData.RunTimeValue);
            Assert.Equal("Pump 3", lubricator.Point);
            // A lubricator rebuilt from a service record is marked as coming from the service, not
            // from a connection.
            Assert.Equal(Lubricator.DataSource.ZALVEVEL, lubricator.Source);
            // The time last seen travels as connect_ts; a retrieved record is not new to send back.
            Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 0), lubricator.TimeReceivedUtc);
        }

        [Fact]
        public void Lubricator_WithCanisterWithoutVolume_IsIncompatible()
        {
            // The master data offers only the 250 cm3 volume, so the LC500 canister finds no match
            // and building throws instead of returning an application.
            var exception = Assert.Throws<IncompatibleLubricatorException>(
                () => new SynchronizationHandler().BuildUserApplication(StarLubricator(LubricatorCanisterType.LC500), MasterData));

            Assert.Equal(IncompatibliltyReason.NoMatchingVolume, exception.Reason);
        }

        [Fact]
        public void SimulatedSynchronization_PausesWhileSuspended_AndGoesOnWhenResumed()
        {
            // In the foreground at the start (an earlier test may have left the app asleep), then
            // sent to the background after the first item is sent.
            SynchronizationManager.OnResumeApp();
            // Counts progress reports, which arrive on the synchronization's thread; Interlocked
            // keeps the count exact across threads.
            int reports = 0;
            var progress = new NonSynchronizedProgress<SynchronizationProgressReport>(report =>
            {
                // The third report sends the app to the background, so a paused run should report
                // no further.
                if (Interlocked.Increment(ref reports) == 3)
                {
                    SynchronizationManager.OnSuspendApp();
                }
            });
            try
            {
                // The fake service gets the shared application lifetime that suspend and resume
                // toggle; the task is not awaited here, so the test can watch it while paused.
                var run = new FakeSynchronizationService(SynchronizationManager.ApplicationLifetime).PerformSynchronizationAsync(null, false, progress);
                // Waits up to 5 s for the third report, then gives the run half a second in which
                // any further report would show up.
                Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref reports) >= 3, 5000));
                Thread.Sleep(500);
                Assert.False(run.IsCompleted);
                // With the run not completed and the count still at 3, the run is paused rather
                // than finished.
                Assert.Equal(3, Volatile.Read(ref reports));

                SynchronizationManager.OnResumeApp();

                // After resume, the run must finish within 30 s with the sent and retrieved counts
                // that the fake service produces.
                Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal((79, 100), (run.Result.SentCount, run.Result.RetrievedCount));
            }
            finally
            {
                // Resumes again even when an assertion failed, so that later tests do not find the
                // shared lifetime suspended.
                SynchronizationManager.OnResumeApp();
            }
        }
    }
}
