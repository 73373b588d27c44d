namespace GuiShared.Device.Hardware.Interfaces
{
    /// <summary>
    /// One command for a command executor: what to send, how long to wait, and what to do with
    /// the response. ProcessResponse returns true when the response belongs to this command;
    /// Finished is called once, after a response or on retry failure.
    /// </summary>
    public interface IGenericCommandProvider<TCmd>
    {
        string DeviceID { get; set; }
        int TimeoutMillisecs { get; }

        TCmd GetHardwareCommand();
        byte[] GetCommandPayload();
        bool ProcessResponse(byte[] responsePayload);
        void Finished();
    }
}
