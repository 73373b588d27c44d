namespace GuiShared
{
    /// <summary>
    /// How a wrapped action's errors are shown and where it runs. ErrorHandlerFactory serves the
    /// three DisplayOverlay kinds; the device names below are other spellings of those, and the
    /// rest are the admin tools' handlers.
    /// </summary>
    public enum HandlerType
    {
        DisplayOverlay,
        DisplayOverlay_Background,
        DisplayOverlay_UI,
        None,
        CallingThread,
        DispatcherThread,
        DisplayAsModalDialog,
        LocalWarning,
        WindowsControl,
        All,
        macro,

        DisplayOverlay_UiThread = DisplayOverlay_UI,
        Standard = DisplayOverlay,
        Cancel = DisplayOverlay,
        InitCheck = DisplayOverlay_UI,
    }
}
