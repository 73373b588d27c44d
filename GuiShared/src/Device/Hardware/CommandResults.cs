namespace GuiShared.Device.Hardware
{
    /// <summary>
    /// Result of one hardware command. The display commands' names for a good response and a
    /// failure are other spellings of Success and Error.
    /// </summary>
    public enum CommandResults
    {
        Success,
        Error,
        Timeout,
        FatalError,
        LockFailure,
        NoDataReceived,
        InvalidResponse,
        UnexpectedCommand,

        Ok = Success,
        ResponseReceived = Success,
        Failure = Error,
    }
}
