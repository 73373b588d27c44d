/*
 * Base for menu overlays that keeps a list of menu button providers for subclasses to fill and
 * exposes it read-only. On Activate, if the display manager has an embedded display and no
 * controller exists yet, it builds an embedded-display menu controller from that list, the
 * instruction text and the cancel command. OnFinished disposes and clears the controller, so a
 * later Activate builds a new one.
 */
using Common;
using Common.Timers;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using System.Collections.Generic;
using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    public abstract class AbstractMenuVM : AbstractStandardDeviceOverlayBaseVM
    {
        protected List<IMenuButtonProvider> mMenuOptionsCollection;
        protected IEmbeddedDisplayController mEmbeddedDisplayController;

        /// <summary>
        /// The title becomes the base's first argument; the base gets no help key, cancel disabled
        /// and advance enabled, and settings is enabled only when asked for.
        /// </summary>
        protected AbstractMenuVM(IDisplayManagerBase info, string title, bool enableSettingsCommand = false)
            : base(title, info, HelpMenuKey.None, false, enableCancelCommand: false, enableAdvanceCommand: true, enableSettingsCommand: enableSettingsCommand)
        {
            mMenuOptionsCollection = new List<IMenuButtonProvider>();
        }

        public override void Activate()
        {
            if (Info.EmbeddedDisplay != null && mEmbeddedDisplayController == null)
            {
                mEmbeddedDisplayController =
                    new EmbeddedDisplayMenuController
                    (
                        Info,
                        UserInstructions,
                        mMenuOptionsCollection,
                        CancelCommand,
                        overrideTimeoutSeconds: null);
            }

            base.Activate();
        }

        protected override void OnFinished()
        {
            // The controller is disposed before the base finish runs, and the field is nulled so
            // the null check in Activate passes again.
            if (mEmbeddedDisplayController != null)
            {
                mEmbeddedDisplayController.Dispose();
                mEmbeddedDisplayController = null;
            }

            base.OnFinished();
        }

        public IEnumerable<IMenuButtonProvider> MenuOptionsCollection => mMenuOptionsCollection;
    }
}
