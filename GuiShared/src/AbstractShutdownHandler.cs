/*
 * Runs a device shutdown in stages. Shutdown hands the request to the hardware layer with flags
 * taken from the shutdown mode. The hardware layer's completion callback, or a direct call when
 * there is no hardware layer, then saves the shutdown event and shows mode-specific notices. It
 * then shuts the device down and finally performs an OS-level action chosen by mode. A lock guards
 * mIsCancellable, which is true only between handing the request to the hardware layer and that
 * callback, so CancelShutdown can forward a cancel only inside that window.
 */
using System;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Threading;
using Common;
using Database;
using Database.Update;
using GuiShared.Events;
using GuiShared;
using GuiShared.Device;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    public abstract class AbstractShutdownHandler : IShutdownHandler
    {
        protected IDeviceInfoBase mDeviceInfo;
        private readonly ShutdownRequestInfo mShutdownInfo;
        private readonly GuiTypes mGuiType;
        /// <summary>
        /// Employee recorded in the shutdown event log; an id of -1 is turned into null by the
        /// constructor.
        /// </summary>
        private readonly int? mEmployeeId;
        private readonly bool mIsSimulator;
        private readonly IStateManagerBase mHardwareLayer;
        /// <summary>
        /// True only while the hardware layer holds a pending shutdown request; it is set in
        /// Shutdown and cleared at the start of the completion callback.
        /// </summary>
        private bool mIsCancellable = false;
        /// <summary>
        /// Orders writes of mIsCancellable against the hardware Shutdown and CancelShutdown calls,
        /// so a cancel cannot be sent after the callback has declared the shutdown past the
        /// cancellable point.
        /// </summary>
        private readonly object mLockObject = new object();
        private Action mPlatformDependentShutdownAction;

        protected AbstractShutdownHandler(
            IDeviceInfoBase deviceInfo,
            ShutdownRequestInfo shutdownInfo,
            IStateManagerBase hardwareLayer,
            Action platformDependentShutdown)
        {
            mDeviceInfo = deviceInfo;
            mShutdownInfo = shutdownInfo;
            mGuiType = mDeviceInfo.GuiType;
            mHardwareLayer = hardwareLayer;
            // A missing hardware layer counts as real hardware, so simulator bypasses in
            // ExecuteShutdownAction do not apply.
            mIsSimulator = hardwareLayer?.IsSimulatedHardware ?? false;
            mPlatformDependentShutdownAction = platformDependentShutdown;
            mEmployeeId = mDeviceInfo.CurrentEmployee?.Id;
            // -1 is treated as no logged-in employee, so the event log gets null instead.
            if (mEmployeeId == -1)
            {
                mEmployeeId = null;
            }
        }

        public void Shutdown()
        {
            Log.Write(mShutdownInfo.LogInfo());
            // Whether power is pulled is decided by the mode; the debugger check below can only
            // turn it off, never on.
            var removePower = mShutdownInfo.ShutdownMode.RemoveHardwarePowerAfterShutdown();
            // for development, we want to be able to bypass this with the debugger attached
            if (removePower && System.Diagnostics.Debugger.IsAttached)
            {
                removePower = false;
                Log.Write("Would have told hardware to pull power, but bypassing it since debugger is attached");
            }
            if (mHardwareLayer != null)
            {
                // The lock is held across the hardware call. A callback on another thread waits
                // for it, so its clearing of mIsCancellable cannot run before this true is set. A
                // callback on this thread re-enters the lock, because Monitor locks are reentrant.
                lock (mLockObject)
                {
                    mIsCancellable = true;
                    mHardwareLayer.Shutdown(
                        removePowerAfter: removePower,
                        immediatelyEndUserSession: mShutdownInfo.ShutdownMode.ImmediatelyEndUserSession(),
                        powerOutageIsCause: mShutdownInfo.ShutdownMode.IsEmergencyShutdownWithNoLogout(),
                        doNotWaitForLogout: mShutdownInfo.DoNotWaitForLogout,
                        onCompleteCallback: OnHardwareLayerReadyForShutdown);
                }
            }
            else
            {
                Log.Write("null HardwareLayer, proceeding to shutdown");
                // Without a hardware layer the rest of the shutdown runs synchronously on this
                // thread; the false result is only logged.
                OnHardwareLayerReadyForShutdown(false);
            }
        }

        /// <summary>
        /// cancels an active shutdown request if possible
        /// </summary>
        /// <returns>true if the active shutdown request was cancelable (and now cancelled)</returns>
        public bool CancelShutdown(ShutdownRequestInfo overrideInfo)
        {
            // For example, a Cancel request while a GracefulShutdown is pending returns what the
            // hardware layer reports. The same request before Shutdown was called, or after the
            // callback ran, returns false without contacting hardware.
            bool shouldCancelExisting = OverrideRequestShouldCancelActiveRequest(overrideInfo);
            if (shouldCancelExisting)
            {
                lock (mLockObject)
                {
                    if (mIsCancellable)
                    {
                        return mHardwareLayer.CancelShutdown();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only two overrides cancel. A Cancel request cancels only a GracefulShutdown, and an
        /// EmergencyShutdown request cancels any mode except another EmergencyShutdown. Every other
        /// request mode never cancels.
        /// </summary>
        protected virtual bool OverrideRequestShouldCancelActiveRequest(ShutdownRequestInfo overrideInfo)
        {
            bool shouldCancelExisting = false;
            if (overrideInfo.ShutdownMode == ShutdownTypes.Cancel)
            {
                if (mShutdownInfo.ShutdownMode == ShutdownTypes.GracefulShutdown)
                {
                    shouldCancelExisting = true;
                }
            }
            else if (overrideInfo.ShutdownMode == ShutdownTypes.EmergencyShutdown)
            {
                if (mShutdownInfo.ShutdownMode != ShutdownTypes.EmergencyShutdown)
                {
                    shouldCancelExisting = true;
                }
            }
            Log.Write($"{overrideInfo.ShutdownMode} request {(shouldCancelExisting ? "overrides" : "does not override")} existing {mShutdownInfo.ShutdownMode} request");
            return shouldCancelExisting;
        }

        // clear the service connection url
        protected virtual void ClearServiceConnectionValues()
        {
            // Opens a fresh connection for this single clear and disposes it afterwards; callers
            // catch and log any failure.
            using (var conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                conn.Open();
                var cleaner = new DeviceParametersDb(conn);
                cleaner.ServiceConnectionParametersClear(-1);
            }
        }

        /// <summary>
        /// Completion callback from the hardware layer. It runs the remaining steps in order and,
        /// apart from the device-shutdown wait, blocks the calling thread throughout.
        /// </summary>
        private void OnHardwareLayerReadyForShutdown(bool result)
        {
            lock (mLockObject)
            {
                // Cleared first, so a cancel arriving from now on returns false rather than
                // reaching hardware that has already finished.
                mIsCancellable = false;
            }

            Log.Write($"Hardware result: {result}");

            // A failure to build or save the event is logged and does not stop the shutdown.
            try
            {
                var eventLog = mShutdownInfo.ShutdownMode.GetEventLog(mDeviceInfo.EventInfo, mEmployeeId);
                if (eventLog != null)
                {
                    mDeviceInfo.SaveEventLogToDatabase(eventLog);
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Info, "Could not create shutdown event");
                Log.Write(ex);
            }

            if (mShutdownInfo.ShutdownMode == ShutdownTypes.Deactivation)
            {
                Log.Write("Clearing service connection information due to requested deactivation.");
                try
                {
                    ClearServiceConnectionValues();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }

                new MessageOverlayVM(
                    $"{GUIStrings.SystemDeactivatedWarning} {GUIStrings.SystemRestartWarning}",
                    mDeviceInfo,
                    null, 0, false, false).Launch();
                // Blocks so the overlay stays up about 3 seconds before the device shutdown
                // starts; the other notices below do the same.
                Thread.Sleep(3000);
            }

            if (mShutdownInfo.ShutdownMode == ShutdownTypes.SoftwareUpdate)
            {
                mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SystemRestarting));

                new MessageOverlayVM(
                    $"{GUIStrings.SoftwareUpdateWarning} {GUIStrings.SystemRestartWarning}",
                    mDeviceInfo,
                    null, 0, false, false).Launch();
                Thread.Sleep(3000);
            }

            // EmergencyShutdownWithNoLogout and PowerOff get no sound or overlay here.
            if (mShutdownInfo.ShutdownMode == ShutdownTypes.EmergencyShutdown || mShutdownInfo.ShutdownMode == ShutdownTypes.GracefulShutdown)
            {
                mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SystemShuttingDown));

                new MessageOverlayVM(
                    $"{GUIStrings.SystemShutdownWarning ?? ""}",
                    mDeviceInfo,
                    null, 0, false, false).Launch();
                Thread.Sleep(3000);
            }

            if (mShutdownInfo.ShutdownMode == ShutdownTypes.Update)
            {
                mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.UpdatingSoftware));

                new MessageOverlayVM(
                    GUIStrings.SystemRestartWarning,
                    mDeviceInfo,
                    null, 0, false, false).Launch();
                Thread.Sleep(3000);
            }

            // Both the error and success callbacks set the event, so the wait ends as soon as
            // either runs. After 30 seconds it gives up and continues anyway. A late Set may then
            // hit an event already disposed by this using block, which the empty catches absorb.
            using (ManualResetEvent resetEvent = new ManualResetEvent(false))
            {
                ErrorHandlerFactory.BackgroundTaskWithErrorCallback(ConditionLocations.DeviceShutdown,
                    (error) =>
                        {
                            Log.Write(Log.Type.Info, error.ToString());
                            // log errors and move on
                            try
                            {
                                resetEvent.Set();
                            }
                            catch { }
                        },
                    () =>
                        {
                            mDeviceInfo.Shutdown();
                            try
                            {
                                resetEvent.Set();
                            }
                            catch { }
                        });

                // wait until device is in shut down state to notify device (or, give up after 30 seconds)
                if (!resetEvent.WaitOne(30000))
                {
                    Log.Write(Log.Type.Error, "Timed out waiting for device shutdown to complete. Moving on to application shutdown action.");
                }
            }

            ExecuteShutdownAction();
        }

        /// <summary>
        /// Performs the final OS-level step for the mode, unless a debugger or simulator bypass
        /// applies. Afterwards it runs the platform-dependent action, except for NoAction and
        /// RestartApplication, which return early.
        /// </summary>
        private void ExecuteShutdownAction()
        {
            // for development, we want to be able to skip the restart if the debugger is attached
            // also, we never want to restart/shutdown on the simulator
            if ((System.Diagnostics.Debugger.IsAttached && mShutdownInfo.ShutdownMode.BypassShutdownActionWhenDebuggerAttached()) ||
                (mIsSimulator && mShutdownInfo.ShutdownMode.BypassShutdownActionWhenSimulator()))
            {
                Log.Write(Log.Type.Error, $"Not executing shutdown action for {mShutdownInfo.ShutdownMode} since debugger is attached or simulator is running");
            }
            else
            {
                try
                {
                    // Power-off modes shut the OS down, and SoftwareUpdate launches the updater.
                    // Deactivation and Desktop restart only when the GUI type controls the OS, and
                    // SetNewIPAddress and Update always restart. ClearMemory does nothing here.
                    switch (mShutdownInfo.ShutdownMode)
                    {
                        case ShutdownTypes.GracefulShutdown:
                        case ShutdownTypes.EmergencyShutdown:
                        case ShutdownTypes.EmergencyShutdownWithNoLogout:
                        case ShutdownTypes.PowerOff:
                            {
                                Shutdown(false);
                            }
                            break;
                        case ShutdownTypes.SoftwareUpdate:
                            {
                                #region Software Update
                                Log.Write("Updating software to " + mShutdownInfo.SoftwareUpdateVersion);
                                // Value throws if no update file type was given; the catch below
                                // logs it. The second argument is true only on non-simulated
                                // hardware whose GUI type controls the OS.
                                SoftwareUpdater.Launch(mShutdownInfo.SoftwareUpdateFileType.Value, mGuiType.DoesGuiTypeSoftwareControlOS() && !mIsSimulator);
                                #endregion
                                break;
                            }
                        case ShutdownTypes.Deactivation:
                        case ShutdownTypes.Desktop:
                            {
                                if (mGuiType.DoesGuiTypeSoftwareControlOS())
                                {
                                    Shutdown(true);
                                }
                                break;
                            }
                        case ShutdownTypes.SetNewIPAddress:
                        case ShutdownTypes.Update:
                            {
                                Shutdown(true);
                                break;
                            }
                        case ShutdownTypes.ClearMemory:
                            {
                                break;
                            }
                        case ShutdownTypes.NoAction:
                        case ShutdownTypes.RestartApplication:
                            {
                                // The completion callback runs on a background task, and returning
                                // here skips the platform-dependent action below.
                                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                                {
                                    mShutdownInfo.ShutdownCompleteCallback?.Invoke();
                                });
                                return;
                            }
                        default:
                            {
                                // Caught below and logged, after which the platform-dependent
                                // action still runs.
                                throw new NotImplementedException($"Shutdown mode {mShutdownInfo.ShutdownMode} not implemented");
                            }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    Log.Flush();
                }
            }
            if (mPlatformDependentShutdownAction != null)
            {
                mPlatformDependentShutdownAction();
            }
        }

        /// <summary>
        /// Starts the OS command with zero delay and returns without waiting for it. On Windows, /r
        /// restarts and /s powers off; on Linux it runs reboot or shutdown -h now via sudo. Any
        /// other OS throws.
        /// </summary>
        internal static void Shutdown(bool restart)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (restart)
                {
                    System.Diagnostics.Process.Start("C:\\Windows\\system32\\shutdown", "/r /t 0");
                }
                else
                {
                    System.Diagnostics.Process.Start("C:\\Windows\\system32\\shutdown", "/s /t 0");
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                if (restart)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sudo", "reboot"));
                }
                else
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sudo", "shutdown -h now"));
                }
            }
            else
            {
                throw new NotImplementedException();
            }
        }
    }
}
