using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Device.Login;
using GuiShared.Events;
using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    /// <summary>
    /// The standard overlay with no header content, for view models that need only the display
    /// manager.
    /// </summary>
    public abstract class AbstractStandardDeviceOverlayBaseVM : AbstractStandardDeviceOverlayBaseVM<object, IDisplayManagerBase>
    {
        private readonly bool mAllowEmbeddedDisplay;
        private bool mScanLogInHeldBack;
        private EmbeddedDisplayController mEmbeddedInstructions;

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
        /// An overlay shown while a badge scan may come, with scanHelpID as its help screen. The
        /// flags say what a scan may do while it is up (see Activate); allowEmbeddedDisplay shows
        /// the instructions on the embedded display.
        /// </summary>
        protected AbstractStandardDeviceOverlayBaseVM(string userInstructions, IDisplayManagerBase info, bool allowScanToLogInToDevice, HelpMenuKey scanHelpID,
            bool allowScanToLogInAsSpecialMode, bool allowEmbeddedDisplay, bool allowScanToUnlockDevice)
            : this(userInstructions, info, scanHelpID)
        {
            AllowScanToLogInToDevice = allowScanToLogInToDevice;
            AllowScanToLogInAsSpecialMode = allowScanToLogInAsSpecialMode;
            AllowScanToUnlockDevice = allowScanToUnlockDevice;
            mAllowEmbeddedDisplay = allowEmbeddedDisplay;
        }

        protected bool AllowScanToLogInToDevice { get; } = true;
        protected bool AllowScanToLogInAsSpecialMode { get; }
        protected bool AllowScanToUnlockDevice { get; }

        /// <summary>
        /// A scan that may neither log in (to the device or as the special mode) nor unlock the
        /// device (which the overlay's own scan route does) is held back from the log-in while the
        /// overlay is up.
        /// </summary>
        public override void Activate()
        {
            if (!AllowScanToLogInToDevice && !AllowScanToLogInAsSpecialMode && !AllowScanToUnlockDevice && !mScanLogInHeldBack)
            {
                mScanLogInHeldBack = true;
                Info.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, GetType().Name + " scan", "no scan log-in"));
            }
            if (mAllowEmbeddedDisplay && Info.EmbeddedDisplay != null && mEmbeddedInstructions == null)
            {
                mEmbeddedInstructions = new EmbeddedDisplayController(Info, CancelCommand, UserInstructions);
            }
            base.Activate();
        }

        protected override void OnFinished()
        {
            if (mScanLogInHeldBack)
            {
                mScanLogInHeldBack = false;
                Info.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, GetType().Name + " scan", "no scan log-in"));
            }
            mEmbeddedInstructions?.Dispose();
            mEmbeddedInstructions = null;
            base.OnFinished();
        }
    }
}
