/*
 * Byte-sized codes for the Bluetooth data exchange. BTDataType selects which field is read or
 * written. The enums below give the byte values for lubricator type, canister size, runtime unit
 * and status. All of these enums use byte as their underlying type, so each value maps one to one
 * onto a protocol byte, and notDefined is 255 where it appears.
 */
namespace norvilor.BTApp.Foundation.BTConnection
{
    public enum BTDataType : byte
    {
        All                = 0,
        DeviceType         = 1,
        LcSize             = 2,
        TimeSetting        = 3,
        MacAddress         = 4,
        DeviceState        = 5,
        /// <summary>
        /// Code 6 is unused: the sequence goes from DeviceState at 5 straight to ActualTemperature
        /// at 7.
        /// </summary>
        ActualTemperature  = 7,
        MinTemperature     = 8,
        MaxTemperature     = 9,
        SwVersion          = 10,
        BatteryLevel       = 11,
        RemainingVolume    = 12,
        Area               = 13,
        Plant              = 14,
        Point              = 15,
        Lubricant          = 16,
        LastExchange       = 17,
        NextExchange       = 18,
        TxPower            = 19,
        RemoteRssi         = 20,
        OverallDispenseValue = 21,
        DispenseValue        = 22,
        NumberPurges         = 23,
        PurgeStatus        = 24,
        PinTimeout = 25,
        TotalVolume = 26,
        Pct = 27,
    }
}

namespace norvilor.BTApp.Foundation
{
    /// <summary>
    /// Codes are sparse: 1 to 3 for the three types, then UNCONF at 15 and notDefined at 255.
    /// </summary>
    public enum LubricatorType : byte
    {
        STAR   = 1,
        STARC  = 2,
        ULTRA  = 3,
        UNCONF = 15,
        notDefined = 255
    }

    /// <summary>
    /// Canister codes don't follow size order: LC60, LC120 and LC250 come after LC2000 as 6, 7 and
    /// 8, and NO_LC is 0.
    /// </summary>
    public enum LubricatorCanisterType : byte
    {
        NO_LC = 0,
        LC500 = 1,
        LC750 = 2,
        LC1000 = 3,
        LC1500 = 4,
        LC2000 = 5,
        LC60 = 6,
        LC120 = 7,
        LC250 = 8,
        notDefined = 255
    }

    /// <summary>
    /// OFF is 0, so a zero byte decodes to no runtime unit, and DAYS to MONTHS run from 1 to 3.
    /// </summary>
    public enum RunTimeBaseUnit : byte
    {
        OFF       = 0,
        DAYS      = 1,
        WEEKS     = 2,
        MONTHS    = 3,
        notDefined = 255
    }

    /// <summary>
    /// Flags enum: each Info value is a single bit that can be combined with Ok, and OFF is the
    /// empty set; for example Ok | Info2 is 1 + 4 = 5.
    /// </summary>
    [System.Flags]
    public enum LubricatorStatus : byte
    {
        OFF = 0,
        Ok = 1,
        Info1 = 2,
        Info2 = 4,
        Info3 = 8,
        Info4 = 16,
        Info5 = 32,
        Info6 = 64,
        Info7 = 128
    }
}
