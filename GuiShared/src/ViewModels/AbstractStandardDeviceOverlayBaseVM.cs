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

        /// <summary>
        /// An overlay shown while a badge scan may come, with scanHelpID as its help screen; the flags say what a scan
        /// may do while it is up and whether the embedded display shows the instructions.
        /// </summary>
        protected AbstractStandardDeviceOverlayBaseVM(string userInstructions, IDisplayManagerBase info, bool allowScanToLogInToDevice, HelpMenuKey scanHelpID,
            bool allowScanToLogInAsSpecialMode, bool allowEmbeddedDisplay, bool allowScanToUnlockDevice)
            : this(userInstructions, info, scanHelpID)
        {
            AllowScanToLogInToDevice = allowScanToLogInToDevice;
            AllowScanToLogInAsSpecialMode = allowScanToLogInAsSpecialMode;
            AllowEmbeddedDisplay = allowEmbeddedDisplay;
            AllowScanToUnlockDevice = allowScanToUnlockDevice;
        }

        protected bool AllowScanToLogInToDevice { get; } = true;
        protected bool AllowScanToLogInAsSpecialMode { get; }
        protected bool AllowEmbeddedDisplay { get; }
        protected bool AllowScanToUnlockDevice { get; }
    }
}
