// Part of the Bluetooth stand-in, not of Android: the codes a lubricator uses in its adverts and
// protocol frames, as its firmware knows them. The numbers are the device's.
using System;

namespace Android.Bluetooth
{
    /// <summary>
    /// The Bluetooth module built into the lubricator; each has its own GATT services.
    /// </summary>
    public enum LubricatorModule
    {
        Mic,
        Telit
    }

    /// <summary>
    /// The drive; a lubricator without a PIN reports Unconfigured whatever its drive.
    /// </summary>
    public enum LubricatorDrive : byte
    {
        STAR = 1,
        STARC = 2,
        ULTRA = 3,
        Unconfigured = 15
    }

    public enum LubricatorCanister : byte
    {
        NO_LC = 0,
        LC500 = 1,
        LC750 = 2,
        LC1000 = 3,
        LC1500 = 4,
        LC2000 = 5,
        LC60 = 6,
        LC120 = 7,
        LC250 = 8
    }

    public enum LubricatorRuntimeUnit : byte
    {
        OFF = 0,
        DAYS = 1,
        WEEKS = 2,
        MONTHS = 3
    }

    /// <summary>
    /// OFF while switched off; otherwise Ok, possibly with info flags.
    /// </summary>
    [Flags]
    public enum LubricatorStatusFlags : byte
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

    public enum LubricatorPurgeState : byte
    {
        Idle = 0,
        Run1 = 1,
        Run2 = 2,
        Run3 = 3,
        Finished = 4,
        Canceled = 5
    }

    /// <summary>
    /// The command byte of a protocol frame.
    /// </summary>
    internal enum FrameCommand : byte
    {
        GetData = 1,
        SendData = 2,
        SetData = 3,
        Identify = 4,
        Pin = 5,
        On = 12,
        Off = 13,
        Purge = 14,
        PurgeCancel = 16,
        Ack = 255
    }

    /// <summary>
    /// The first byte of a PIN frame. The phone sends UserInput (a PIN to check) and ComputerInput
    /// (a new PIN); the lubricator asks with MLInput and answers with the others.
    /// </summary>
    internal enum PinCode : byte
    {
        StartTimer = 8,
        TimerExtended = 9,
        ChangeAccepted = 11,
        WrongPin = 12,
        UserInput = 14,
        MLInput = 15,
        ComputerInput = 16,
        ValidPin = 17,
        BlockedPin = 18,
        InvalidPin = 20
    }

    /// <summary>
    /// The type byte of a field of the connection data.
    /// </summary>
    internal enum DataField : byte
    {
        DeviceType = 1,
        LcSize = 2,
        TimeSetting = 3,
        MacAddress = 4,
        DeviceState = 5,
        ActualTemperature = 7,
        MinTemperature = 8,
        MaxTemperature = 9,
        SwVersion = 10,
        BatteryLevel = 11,
        RemainingVolume = 12,
        Area = 13,
        Plant = 14,
        Point = 15,
        Lubricant = 16,
        LastExchange = 17,
        NextExchange = 18,
        TxPower = 19,
        RemoteRssi = 20,
        OverallDispenseValue = 21,
        DispenseValue = 22,
        NumberPurges = 23,
        PurgeStatus = 24,
        PinTimeout = 25
    }
}
