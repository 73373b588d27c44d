/*
 * Grants admin-mode access by checking the badge of the employee already logged in on the device
 * against the device service. When an employee is logged in, the base class's login request is
 * answered by a badge LogIn call run through the service wrapper. Otherwise the callback gets
 * null.
 */
using System;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using GuiShared.ViewModels;

namespace GuiShared.Device
{
    public class BadgeScanAdminModeAccess : AbstractAdminModeAccess
    {
        public BadgeScanAdminModeAccess(IDeviceInfoBase deviceInfoBase, Action<Action> launchCallback, bool autoLogoutOverride = false, string noServiceConnectionMessageOverride = null) :
            base(deviceInfoBase, launchCallback, autoLogoutOverride, noServiceConnectionMessageOverride)
        {
        }

        protected override void PerformServiceLogIn(Action<WcfEmployee> logInResultCallback)
        {
            if (mDeviceInfoBase.IsEmployeeLoggedIn)
            {
                LogInWithBadgeData(logInResultCallback, mDeviceInfoBase.CurrentEmployee);
            }
            else
            {
                // With no current employee there is no badge to present, so the request fails at
                // once.
                logInResultCallback.Invoke(null);
            }
        }

        private void LogInWithBadgeData(Action<WcfEmployee> callback, WcfEmployee employee)
        {
            var resultInfo = mDeviceInfoBase.ServiceWrapper.TryServiceOp_Exception(ConditionLocations.LogIn,
                () => ((IDropOffDeviceService)mDeviceInfoBase.ServiceInterface).LogIn(AuthenticationCredentialTypes.Badge, employee.Badge));
            // A null result from TryServiceOp_Exception counts as a failed login.
            if (resultInfo != null)
            {
                callback?.Invoke(employee);
            }
            else
            {
                callback?.Invoke(null);
            }
        }
    }
}
