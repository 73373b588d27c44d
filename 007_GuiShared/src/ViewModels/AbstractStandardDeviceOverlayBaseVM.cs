using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    /// <summary>
    /// The standard overlay with no header content, for view models that need only the display
    /// manager.
    /// </summary>
    public abstract class AbstractStandardDeviceOverlayBaseVM : AbstractStandardDeviceOverlayBaseVM<object, IDisplayManagerBase>
    {
        protected AbstractStandardDeviceOverlayBaseVM(string userInstructions, IDisplayManagerBase info,
            HelpMenuKey helpMenuKey = HelpMenuKey.None, bool supportsQr = false, int displayTimeoutSecs = 0,
            bool speakMessage = false,
            bool enableCancelCommand = true, bool enableAdvanceCommand = false, bool enableDiagnosticsCommand = false, bool enableFinishCommand = false, bool enableSettingsCommand = false,
            System.Action<OverlayFinishTypes> finalCallback = null)
            : base(userInstructions, info, helpMenuKey, supportsQr, displayTimeoutSecs, speakMessage,
                enableCancelCommand, enableAdvanceCommand, enableDiagnosticsCommand, enableFinishCommand, enableSettingsCommand, finalCallback)
        {
        }
    }
}
