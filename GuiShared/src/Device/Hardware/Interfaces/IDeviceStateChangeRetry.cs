namespace GuiShared.Device.Hardware.Interfaces
{
    /// <summary>
    /// A failed lock or unlock that the failure dialog can retry or give up on.
    /// </summary>
    public interface IDeviceStateChangeRetry
    {
        void Retry();
        void Cancel(bool continueWithError);
    }
}
