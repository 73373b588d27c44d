/*
 * Network setup menu for the keyless-entry device, offering time info and time setup. The caller
 * can replace the default title.
 */
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using GuiShared;
using GuiShared.ViewModels;
using KeylessEntry.ViewModels;
using Common;
using System;
namespace KeylessEntry.Menus
{
    public class NetworkSetupMenuKeylessEntryVM : AbstractDeviceMenuVM<IDeviceInfoBase>
    {
        public NetworkSetupMenuKeylessEntryVM(IDeviceInfoBase info, Action finishedCallback = null, bool launchedAtStartup = false, string titleOverride = null) : base(info, titleOverride ?? ToolControlSystem.LocalizedText.GUIStrings.NetworkSetup, finishedCallback)
        {
            // The time info text is built when the item is pressed, not when the menu is created.
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.TimeInfo, () => new BaseEmbeddedInfoDisplayVM(GUIStrings.TimeInfo, NetworkHelper.GetTimeInfoOutput(), mDeviceInfo).Launch(), ConditionLocations.TimeInfoPressed, info));
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.TimeSetup, () => new TimeSetupManager_Linux(mDeviceInfo).Launch(), ConditionLocations.TimeSetupPressed, info));
        }

        // The menu is left with the on-screen arrow or X, or the LCD's X; leaving it runs the
        // finished callback (at startup, the service join).
        protected override System.Windows.Input.ICommand CancelCommandCreate(ConditionLocations defaultLocation, bool defaultWriteToFile, Action defaultExecute, bool defaultCanExecute) =>
            base.CancelCommandCreate(defaultLocation, defaultWriteToFile, defaultExecute, true);

        /// <summary>
        /// The advance action also calls OnFinished, so it ends the menu just as leaving it does.
        /// </summary>
        protected override void AdvanceCommandExecute() => OnFinished();
    }
}
