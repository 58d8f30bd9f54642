/*
 * Converts between the app's lubricator model and the web service's user application record,
 * resolving ids against the master data in both directions. BuildUserApplication checks the drive
 * type, drive unit relation, period and volume in that order and throws
 * IncompatibleLubricatorException with a reason at the first one that fails; only then does it
 * copy identity, location and device values. BuildLubricator goes the other way: it looks up
 * family, volume and period by id, derives drive, canister size and runtime from them, and lays
 * the application's values over the previous lubricator's data. Where the application has no
 * value, the previous one is kept. ToRunTime turns days back into a unit and a value.
 */
using System;
using System.Linq;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Models;
using norvilor.BTApp.Foundation.Extensions;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// Maps a lubricator to a user application and back. The product family comes from the drive
    /// type, the drive unit, period and volume from the family's master-data relations: the period
    /// by its days, the volume by the canister size.
    /// </summary>
    public class SynchronizationHandler : ISynchronizationHandler
    {
        /// <inheritdoc />
        public UserApplication BuildUserApplication(Lubricator lubricator, ZalvevelMasterData masterData)
        {
            var broadcastData = lubricator.BroadcastData;
            var connectionData = lubricator.ConnectionData;

            // The type pattern both rejects missing broadcast data or a null drive and binds the
            // drive; an unconfigured drive is rejected with the same reason.
            if (!(broadcastData?.Drive is LubricatorType drive) || drive == LubricatorType.UNCONF)
            {
                throw new IncompatibleLubricatorException($"Lubricator \"{lubricator.Id}\" is not configured.", IncompatibliltyReason.LubricatorTypeUnconfigured);
            }

            // The drive type picks the family's abas number. A missing family short-circuits the
            // relation lookup to null, so "no family" and "family without a drive unit" end in the
            // same exception. If a family has several drive unit relations, the first one is used.
            var abasNum = ZalvevelMasterData.MapProductFamilyAbasNum(drive);
            var productFamily = masterData.ProductFamilies.FirstOrDefault(family => family.AbasNum == abasNum);
            var driveUnitRelation = productFamily == null ? null : masterData.ProductFamilyDriveUnitRelations.FirstOrDefault(relation => relation.PmProductFamilyId == productFamily.Id);
            if (driveUnitRelation == null)
            {
                throw new IncompatibleLubricatorException($"No product family with drive unit found for drive type {drive}.", IncompatibliltyReason.NoMatchingProductFamily);
            }

            // A null base, OFF or a zero value all mean no period is set. This is tested before
            // the plausibility check, so it gets its own reason.
            if (broadcastData.RunTimeBase == null || broadcastData.RunTimeBase == RunTimeBaseUnit.OFF || broadcastData.RunTimeValue == 0)
            {
                throw new IncompatibleLubricatorException($"Lubricator \"{lubricator.Id}\" has no discharge period.", IncompatibliltyReason.NoMatchingPeriod);
            }

            if (!LubricatorDataPlausibilityCheck.IsPeriodValid(lubricator))
            {
                throw new IncompatibleLubricatorException($"Discharge period {broadcastData.RunTimeValue} {broadcastData.RunTimeBase} of lubricator \"{lubricator.Id}\" is invalid.", IncompatibliltyReason.InvalidPeriod);
            }

            // The server's period in days, as the device counts its runtime: a week of 7 days, a
            // month of exactly 30.
            var days = broadcastData.RunTimeValue * (broadcastData.RunTimeBase == RunTimeBaseUnit.MONTHS ? 30 : 7);
            // Example: 3 MONTHS gives 90 days and 6 WEEKS gives 42. The period must have exactly
            // those days and must also be related to this family; the first such period wins.
            var period = masterData.Periods.FirstOrDefault(item => item.Days == days
                && masterData.ProductFamilyPeriodRelations.Any(relation => relation.PmProductFamilyId == productFamily.Id && relation.PmPeriodId == item.Id));
            if (period == null)
            {
                throw new IncompatibleLubricatorException($"No period of {days} days found for product family {productFamily.AbasNum}.", IncompatibliltyReason.NoMatchingPeriod);
            }

            // An ULTRA takes the family's volume whatever the canister says; the canister size
            // only has to match for STAR and STARC.
            var familyVolumes = masterData.Volumes.Where(item => masterData.ProductFamilyVolumeRelations.Any(relation => relation.PmProductFamilyId == productFamily.Id && relation.PmVolumeId == item.Id)).ToArray();
            // If the canister size has no entry, canisterVolume keeps its default value, and only
            // the ULTRA fallback can then supply a volume.
            ModelHelper.LcMaxLevel.TryGetValue(broadcastData.CanisterSize, out var canisterVolume);
            // Example: for a STAR whose canister level matches none of the family's volumes, this
            // gives null and leads to the exception below. For an ULTRA it falls back to the first
            // family volume, in master data order.
            var volume = familyVolumes.FirstOrDefault(item => item.Volume == canisterVolume)
                ?? (drive == LubricatorType.ULTRA ? familyVolumes.FirstOrDefault() : null);
            if (volume == null)
            {
                throw new IncompatibleLubricatorException($"No volume found for canister {broadcastData.CanisterSize} of product family {productFamily.AbasNum}.", IncompatibliltyReason.NoMatchingVolume);
            }

            // DispenseTime carries the days computed above, and Amount is fixed at 1. For
            // DeviceState and FillLevel, a lubricator whose source is Broadcast uses the broadcast
            // values. Any other source prefers the connection data and falls back to broadcast
            // when the connection data or its field is null.
            return new UserApplication
            {
                AccountId = lubricator.CustomerAreaId,
                ProductFamilyId = productFamily.Id,
                DriveUnitId = driveUnitRelation.PmDriveUnitId,
                PeriodId = period.Id,
                VolumeId = volume.Id,
                DispenseTime = days,
                Amount = 1,
                MacAddress = lubricator.Id,
                UpdatedAt = lubricator.ZalvevelUpdatedAt,
                Plant = connectionData?.Plant,
                Area = connectionData?.Area,
                Point = connectionData?.Point,
                Lubricant = connectionData?.Lubricant,
                LastExchange = connectionData?.LastExchange,
                ConnectNextExchange = connectionData?.NextExchange,
                DeviceState = (lubricator.Source == Lubricator.DataSource.Broadcast ? broadcastData.Status : connectionData?.DeviceState ?? broadcastData.Status)?.ToString(),
                BatteryLevel = connectionData?.BatteryLevel,
                ActualTemperature = connectionData?.ActualTemperature,
                MinimumTemperature = connectionData?.MinTemperature,
                MaximumTemperature = connectionData?.MaxTemperature,
                SoftwareVersion = connectionData?.SwVersion,
                OverallDispense = (decimal?)connectionData?.OverallDispenserValue,
                PurgeCount = connectionData?.NumberPurges,
                FillLevel = lubricator.Source == Lubricator.DataSource.Broadcast ? broadcastData.LcLevel : (decimal?)connectionData?.RemainingVolume ?? broadcastData.LcLevel,
                LastConnection = lubricator.TimeReceivedUtc
            };
        }

        /// <inheritdoc />
        public Lubricator BuildLubricator(ResolvedUserApplication app, Lubricator previous, ZalvevelMasterData masterData)
        {
            // The drive is the first of STAR, STARC and ULTRA whose abas number equals the
            // family's. An unknown family id or no match leaves the drive null.
            var productFamily = masterData.ProductFamilies.FirstOrDefault(family => family.Id == app.ProductFamilyId);
            LubricatorType? drive = new[] { LubricatorType.STAR, LubricatorType.STARC, LubricatorType.ULTRA }
                .Where(type => productFamily != null && ZalvevelMasterData.MapProductFamilyAbasNum(type) == productFamily.AbasNum)
                .Cast<LubricatorType?>()
                .FirstOrDefault();

            var volume = masterData.Volumes.FirstOrDefault(item => item.Id == app.VolumeId);
            // This is the reverse lookup of LcMaxLevel: the first canister type whose maximum
            // level equals the volume. An unknown volume id or no match gives NO_LC.
            var canisterSize = ModelHelper.LcMaxLevel.Where(item => volume != null && item.Value == volume.Volume).Select(item => item.Key).DefaultIfEmpty(LubricatorCanisterType.NO_LC).First();

            var period = masterData.Periods.FirstOrDefault(item => item.Id == app.PeriodId);
            // The period's days are preferred; the app's DispenseTime is used only when the period
            // id is unknown. Example: 90 days become MONTHS 3.
            var (runTimeBase, runTimeValue) = ToRunTime(period?.Days ?? app.DispenseTime);

            // Parsing ignores case. A null or unparseable state gives null, which keeps the
            // previous status below.
            var deviceState = Enum.TryParse(app.DeviceState, true, out LubricatorStatus status) ? status : (LubricatorStatus?)null;

            // Starts from the clone of the previous broadcast data, or from new data when there is
            // no previous lubricator. Fields this method does not set keep their previous values.
            var broadcastData = LubricatorBroadcastData.Clone(previous?.BroadcastData) ?? new LubricatorBroadcastData();
            broadcastData.LubricatorId = app.MacAddress;
            broadcastData.Drive = drive;
            broadcastData.CanisterSize = canisterSize;
            broadcastData.RunTimeBase = runTimeBase;
            broadcastData.RunTimeValue = runTimeValue;
            // The decimal-to-short conversion drops the fraction, so 12.7 becomes 12. A value
            // outside the short range throws an OverflowException.
            broadcastData.LcLevel = app.FillLevel.HasValue ? (short)app.FillLevel.Value : broadcastData.LcLevel;
            broadcastData.Status = deviceState ?? broadcastData.Status;

            var connectionData = LubricatorConnectionData.Clone(previous?.ConnectionData) ?? new LubricatorConnectionData();
            connectionData.MacAddress = app.MacAddress;
            connectionData.LubricationSystem = drive;
            connectionData.LcSize = canisterSize;
            // SetPeriod is 0 when ToRunTime found no runtime.
            connectionData.SetPeriod = runTimeBase == null ? (byte)0 : runTimeBase.GetSetPeriod(runTimeValue);
            // Plant, area, point, lubricant and last exchange are taken from the app as they are,
            // null included. The device values below keep their previous values when the app sends
            // none.
            connectionData.Plant = app.Plant;
            connectionData.Area = app.Area;
            connectionData.Point = app.Point;
            connectionData.Lubricant = app.Lubricant;
            connectionData.DeviceState = deviceState ?? connectionData.DeviceState;
            connectionData.LastExchange = app.LastExchange;
            connectionData.BatteryLevel = app.BatteryLevel ?? connectionData.BatteryLevel;
            connectionData.ActualTemperature = app.ActualTemperature.HasValue ? (sbyte)app.ActualTemperature.Value : connectionData.ActualTemperature;
            connectionData.MinTemperature = app.MinimumTemperature.HasValue ? (sbyte)app.MinimumTemperature.Value : connectionData.MinTemperature;
            connectionData.MaxTemperature = app.MaximumTemperature.HasValue ? (sbyte)app.MaximumTemperature.Value : connectionData.MaxTemperature;
            connectionData.SwVersion = app.SoftwareVersion ?? connectionData.SwVersion;
            connectionData.OverallDispenserValue = app.OverallDispense.HasValue ? (float)app.OverallDispense.Value : connectionData.OverallDispenserValue;
            connectionData.NumberPurges = app.PurgeCount ?? connectionData.NumberPurges;
            connectionData.RemainingVolume = app.FillLevel.HasValue ? (float)app.FillLevel.Value : connectionData.RemainingVolume;

            // A new lubricator gets a fresh GUID as its UId. An existing one keeps its UId and all
            // fields not overwritten here through the clone.
            var lubricator = previous == null ? new Lubricator { UId = Guid.NewGuid().ToString() } : Lubricator.Clone(previous);
            lubricator.Id = app.MacAddress;
            lubricator.CustomerAreaId = app.AccountId;
            lubricator.ZalvevelAppId = app.Id;
            lubricator.ZalvevelUpdatedAt = app.UpdatedAt;
            lubricator.BroadcastData = broadcastData;
            lubricator.ConnectionData = connectionData;
            // The result is marked as coming from the web service and as the latest record; a
            // missing conflict flag counts as no conflict.
            lubricator.Source = Lubricator.DataSource.ZALVEVEL;
            lubricator.InConflict = app.HasConflict ?? false;
            lubricator.IsLatest = true;
            lubricator.TimeReceivedUtc = app.LastConnection ?? lubricator.TimeReceivedUtc;

            return lubricator;
        }

        /// <summary>
        /// Months where the days are whole months of exactly 30, else weeks where they are whole
        /// weeks, else days; each value must fit the runtime's 6 bits (under 64). Days that none
        /// of these encode, and 0 days, give no runtime.
        /// </summary>
        private static (RunTimeBaseUnit? unit, int value) ToRunTime(int days)
        {
            if (days <= 0)
            {
                return (null, 0);
            }

            // Months are tried first, so 210 days become MONTHS 7 rather than WEEKS 30, and 1890
            // days become MONTHS 63. 1920 days are whole months but 64 is too many, and they are
            // not whole weeks.
            if (days % 30 == 0 && days / 30 < 64)
            {
                return (RunTimeBaseUnit.MONTHS, days / 30);
            }

            // Example: 14 days become WEEKS 2.
            if (days % 7 == 0 && days / 7 < 64)
            {
                return (RunTimeBaseUnit.WEEKS, days / 7);
            }

            // Example: 45 days become DAYS 45, while 100 days fit no unit and give no runtime.
            return days < 64 ? (RunTimeBaseUnit.DAYS, days) : ((RunTimeBaseUnit?)null, 0);
        }
    }
}
