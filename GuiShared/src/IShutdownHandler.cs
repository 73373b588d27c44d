namespace GuiShared
{
    /// <summary>
    /// Carries out one shutdown request; a later request may cancel it.
    /// </summary>
    public interface IShutdownHandler
    {
        void Shutdown();
        bool CancelShutdown(ShutdownRequestInfo overrideInfo);
    }
}
