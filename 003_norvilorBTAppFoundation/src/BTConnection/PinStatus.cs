/*
 * Byte codes for the steps and outcomes of the PIN exchange with a lubricator, passed with the PIN
 * string to ICommunication.SendPinData.
 */
namespace norvilor.BTApp.Foundation.BTConnection
{
    public enum PinStatus : byte
    {
        None       = 0,
        SendPin    = 1,
        PinRequest = 2,
        SetPin     = 3,
        PinOK      = 4,
        PinInvalid = 5,
        PinMaxTries = 6,
        PinBlocked = 7,
        StartTimer = 8,
        TimerEtended = 9,
        Failure = 10,
        ChangeAccepted = 11,
        WrongPin = 12,
        PINPolicyNotFulfilled = 13,
        UserInput = 14,
        MLInput = 15,
        ComputerInput = 16,
        ValidPin = 17,
        BlockedPin = 18,
        InvalidFormerPin = 19,
        InvalidPin = 20
    }
}
