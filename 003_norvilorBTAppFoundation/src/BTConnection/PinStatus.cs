namespace norvilor.BTApp.Foundation.BTConnection
{
    /// <summary>
    /// The PIN steps and results passed as the first argument of SendPinData.
    /// </summary>
    public enum PinStatus : byte
    {
        None       = 0,
        SendPin    = 1,
        PinRequest = 2,
        SetPin     = 3,
        PinOK      = 4,
        PinInvalid = 5,
        PinMaxTries = 6,
        PinBlocked = 7
    }
}
