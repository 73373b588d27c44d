/*
 * Provides the network variant of the service join overlay by filling in the abstract base's
 * steps. Join details are gathered by a DeviceJoinServiceInfoEntryProcess that reports through the
 * supplied callback. The join itself runs on a JoinServiceBgwNet background worker. The settings
 * action opens the network setup menu, and time sync is switched off.
 */
using System.ComponentModel;
using System.Reactive.Linq;
using GuiShared;
using GuiShared.Diagnostics;
using GuiShared.ServiceInterface;
using GuiShared.ViewModels;
using KeylessEntry.Menus;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace KeylessEntry.ServiceInterface
{
    public class JoinServiceOverlayNetVM : AbstractJoinServiceOverlayVM
    {
        /// <summary>
        /// All arguments are forwarded unchanged to the base overlay, which holds the state the
        /// overrides read.
        /// </summary>
        public JoinServiceOverlayNetVM(IDeviceInfoBase info, string deviceSerialNumber, JoinServiceInfo joinInfo, System.Action<object> callback, bool launchedAtStartup)
            : base(info, deviceSerialNumber, joinInfo, callback, launchedAtStartup)
        {
        }

        /// <summary>
        /// Time sync is unsupported here, so its test always reports failure and SupportsTimeSync
        /// returns false.
        /// </summary>
        protected override bool ExecuteTimeSyncTest(DiagnosticTestMonitor testMonitor)
        {
            return false;
        }

        protected override void GetJoinInfoProcess(System.Action<JoinServiceInfo, ConditionInfo> callback)
        {
            // The entry process starts from the current JoinInfo and device info, and the callback
            // receives the resulting join info together with a condition.
            new DeviceJoinServiceInfoEntryProcess(JoinInfo, Info, false).Start(callback);
        }

        protected override BackgroundWorker GetJoinProcessBackgroundWorker()
        {
            // A restart is required only when the join was not launched at startup.
            return new JoinServiceBgwNet(mDeviceInfo, mDeviceSerialNumber, JoinInfo, !mLaunchedAtStartup);
        }

        protected override void SettingsMenuExecute()
        {
            // The network setup menu is always launched with launchedAtStartup true, whatever flag
            // this overlay was created with.
            new NetworkSetupMenuKeylessEntryVM(mDeviceInfo, launchedAtStartup: true).Launch();
        }

        protected override bool SupportsTimeSync()
        {
            return false;
        }
    }
}
