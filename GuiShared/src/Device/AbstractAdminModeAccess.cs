/*
 * Runs an admin-mode session that requires a service connection. If no service interface exists,
 * it shows an error overlay and stops. Otherwise it claims the user-scan route, then asks the
 * subclass to perform the service login. A non-null employee sets the success flag, switches the
 * hardware into special admin mode and passes OnAccessEnded to the launch callback. A null
 * employee ends the session at once. Ending releases the scan route and clears admin mode, and it
 * logs out of the service only when the shared success flag shows that a login happened.
 */
using Common;
using System;
using System.Runtime.CompilerServices;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using GuiShared.Device.Login;
using GuiShared.Events;
using GuiShared.ViewModels;

namespace GuiShared.Device
{
    public abstract class AbstractAdminModeAccess
    {
        private readonly string mNoServiceConnectionMessageOverride;
        protected readonly IDeviceInfoBase mDeviceInfoBase;
        /// <summary>
        /// Called with OnAccessEnded as its argument after a successful login; invoking that action
        /// ends the session.
        /// </summary>
        private readonly Action<Action> mLaunchCallback;
        /// <summary>
        /// Becomes true only after a non-null login result, so AdminLogOut is skipped when no login
        /// completed.
        /// </summary>
        private bool mServiceLoginSucceeded = false;
        private readonly bool mAutoLogoutOverride = false;

        protected AbstractAdminModeAccess(IDeviceInfoBase deviceInfoBase, Action<Action> launchCallback
            , bool autoLogoutOverride = false, string noServiceConnectionMessageOverride = null)
        {
            mDeviceInfoBase = deviceInfoBase;
            mLaunchCallback = launchCallback;
            mAutoLogoutOverride = autoLogoutOverride;
            mNoServiceConnectionMessageOverride = noServiceConnectionMessageOverride;
        }

        public void Start()
        {
            // Without a service interface no login can happen, so neither the scan route request
            // nor the login is started.
            if (mDeviceInfoBase.ServiceInterface == null)
            {
                // The override text, when given, replaces the default localized message.
                ErrorMessageOverlayVM vm = new ErrorMessageOverlayVM(
                    new ConditionInfo(ConditionCodes.ServiceConnectionRequired, ConditionLocations.AbstractAdminModeAccess_Start),
                    mDeviceInfoBase, null,
                     // ensures that the correct message appears depending on environment.
                     mNoServiceConnectionMessageOverride ?? 
                        ToolControlSystem.LocalizedText.GUIStrings.ServiceConnectionRequired);
                vm.Launch();
                return;
            }

            // Publishing with true takes the scan route; OnAccessEnded publishes the same request
            // with false to release it.
            mDeviceInfoBase.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(
                new LogInScanRouteRequest(true, nameof(AbstractAdminModeAccess), "admin mode access"
                , OnUserScanDataEvent));

            PerformServiceLogIn(OnUserLogInResults);
        }

        private void OnUserScanDataEvent(UserScanData scanData)
        {
        }

        /// <summary>
        /// The callback receives the logged-in employee; a null employee is treated as a failed
        /// login and ends the access.
        /// </summary>
        protected abstract void PerformServiceLogIn(Action<WcfEmployee> logInResultCallback);

        private void OnUserLogInResults(WcfEmployee user)
        {
            ErrorHandlerFactory.BackgroundTaskWithDisplayHandler(
                ConditionLocations.AbstractAdminModeAccess_OnUserLogInResults, mDeviceInfoBase,
            () =>
            {
                if (user != null)
                {
                    mServiceLoginSucceeded = true;

                    // we are local authorized to make this change since we performed as service sign-on
                    mDeviceInfoBase.HardwareLayerBase.SetSpecialAdminMode(user, true, false, mAutoLogoutOverride);

                    mLaunchCallback.Invoke(OnAccessEnded);
                }
                else
                {
                    OnAccessEnded();
                }
            }, OnAccessEnded);
        }

        private void OnAccessEnded()
        {
            ErrorHandlerFactory.BackgroundTaskWithDisplayHandler(
                ConditionLocations.AbstractAdminModeAccess_OnAccessEnded, mDeviceInfoBase,
            () =>
            {
                mDeviceInfoBase.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(
                    new LogInScanRouteRequest(false, nameof(AbstractAdminModeAccess), "admin mode access"
                    , OnUserScanDataEvent));

                // Admin mode is cleared on every end path, including a null login result.
                mDeviceInfoBase.HardwareLayerBase.SetSpecialAdminMode(null, false, false, false);

                if (mServiceLoginSucceeded)
                {
                    // Logout runs as its own background task with exceptions logged, after the
                    // scan route and admin mode are already released.
                    BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() => mDeviceInfoBase.ServiceInterface.AdminLogOut());
                }
            });
        }
    }
}
