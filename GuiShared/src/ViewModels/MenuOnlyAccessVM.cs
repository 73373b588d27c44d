/*
 * Gates a menu action behind either the current login or a badge scan. Activate runs the action at
 * once when an employee is logged in and holds the logged-in permission. Otherwise it asks for
 * badge scans to be routed to OnUserScanDataEvent. A scan with the scan-in permission puts the
 * hardware layer into special admin mode for that employee. It then runs the action with
 * CleanupAfterAccessAction as its completion callback, which leaves admin mode and closes the
 * overlay. OnFinished stops the scan routing and disposes any embedded display controller.
 */
using System;
using Common;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Enums;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Device.Login;
using GuiShared.Device.Employees;
using GuiShared.Events;
using ToolControlSystem.EventLog.Events.Device;

namespace GuiShared.ViewModels
{
    public class MenuOnlyAccessVM : AbstractStandardDeviceOverlayBaseVM
    {
        private EmbeddedDisplayController mEmbeddedDisplayController = null;
        /// <summary>
        /// Guards mLaunched so that concurrent scans can launch the access action at most once.
        /// </summary>
        private readonly object mLockObject = new object();
        private volatile bool mLaunched = false;
        private readonly Action<Action<Object>> mAccessActionWithCallback;
        private readonly IDeviceInfoBase mDeviceInfo;
        private readonly Permissions mRequiredPermissionWhenLoggedIn;
        private readonly Permissions mRequiredPermissionToScanIn;
        public string MessageText { get; } = GUIStrings.ScanBadgeForAccess;


        /// <param name="accessActionWithCallback">the first argment in this signature is a callback, the second argument is an object which can be passed into the call back.</param>
        /// <returns>a callback to be called when your access action has complete</returns>
        public MenuOnlyAccessVM(string title, IDeviceInfoBase deviceInfo, Permissions scanInPermission, Permissions loggedInPermission, Action<Action<object>> accessActionWithCallback)
            : base(title, deviceInfo, allowScanToLogInToDevice: false, scanHelpID: HelpMenuKey.Unknown, allowScanToLogInAsSpecialMode: false, allowEmbeddedDisplay: false, allowScanToUnlockDevice: true)
        {
            mRequiredPermissionToScanIn = scanInPermission;
            mRequiredPermissionWhenLoggedIn = loggedInPermission;
            mDeviceInfo = deviceInfo;
            mAccessActionWithCallback = accessActionWithCallback;
            if (Info.EmbeddedDisplay != null)
            {
                mEmbeddedDisplayController = new EmbeddedDisplayController(mDeviceInfo, CancelCommand, MessageText);
            }
        }

        public override void Activate()
        {
            if (Info.IsEmployeeLoggedIn)
            {
                // Permissions are looked up by using the enum's integer value as an index into the
                // employee's permission array.
                if (mDeviceInfo.CurrentEmployeePermissionsAtDevice[(int)mRequiredPermissionWhenLoggedIn])
                {
                    // A null callback is passed because no admin mode was entered here, so there
                    // is nothing to undo. The overlay closes below whether or not the permission
                    // was held.
                    mAccessActionWithCallback.Invoke(null);
                }

                OnFinished();
            }
            else
            {
                Info.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, nameof(MenuOnlyAccessVM), "menu only access", onScanCallback : OnUserScanDataEvent));
            }
        }



        private void OnUserScanDataEvent(UserScanData scanData)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.DeviceHotspotLookup, mDeviceInfo, (Action) (() =>
            {
                lock (mLockObject)
                {
                    // Ignores scans once the action has been launched, or when someone has logged
                    // in since the overlay opened.
                    if (mLaunched || Info.IsEmployeeLoggedIn)
                    {
                        return;
                    }


                    bool authorized = BadgeScanHelpers.BadgePermissionCheck(mDeviceInfo, scanData, mDeviceInfo.DeviceLocation.Id, mRequiredPermissionToScanIn, out ToolControlSystem.Wcf.WcfEmployee matchedEmployee);

                    if (authorized)
                    {
                        mDeviceInfo.HardwareLayerBase.SetSpecialAdminMode(matchedEmployee, true, false);
                        mLaunched = true;
                        // The action must eventually invoke this callback, or admin mode stays on
                        // and the overlay never closes.
                        mAccessActionWithCallback.Invoke(CleanupAfterAccessAction);

                    }
                    else
                    {
                        // The raw scan text is logged only when no employee matched and the scan
                        // did not come from the virtual keyboard barcode source; otherwise null is
                        // stored.
                        string scanValue = (matchedEmployee == null && scanData.ScanSource != UserScanSources.VirtualKeyboardBarcode) ? scanData.ScanValue : null;
                        mDeviceInfo.SaveEventLogToDatabase(AccessLogBuilder.UnlockedFailedUnauthorizedUser(mDeviceInfo.EventInfo,matchedEmployee?.Id, scanData.ScanSource.GetDataIdValueForScanSource(Info.GuiType), scanValue));
                        Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Denied2));
                    }
                }

            }), null);
        }

        private void CleanupAfterAccessAction(object a)
        {

            Log.Write("Cleanup menu only log in access, restoring logged out state");
            // Clears the special admin mode set in OnUserScanDataEvent before closing, restoring
            // the logged-out state.
            mDeviceInfo.HardwareLayerBase.SetSpecialAdminMode(null, false);
            OnFinished();
        }

        
        protected override void OnFinished()
        {
            // Publishing with false asks for scans to stop being routed to OnUserScanDataEvent.
            mDeviceInfo.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, nameof(MenuOnlyAccessVM), "menu only access", onScanCallback: OnUserScanDataEvent)); //WARNING: do not attempt to pair the log in "on" with a logout "off" - it runs rile of the embedded display causing the embedded display to only handle the first log in request.
            
            if (mEmbeddedDisplayController != null)
            {
                mEmbeddedDisplayController.Dispose();
                mEmbeddedDisplayController = null;
            }

            base.OnFinished();
        }
    }
}
