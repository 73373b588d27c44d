/*
 * Runs one lock or unlock of the box lock through the AbstractDeviceStateChanger flow. It supplies
 * the keyless-entry command, messages, failure event log and diagnostics hook. ChangeState first
 * takes a process-wide flag, so at most one instance moves the lock at a time. A second caller
 * gets LockOperationTaggedWithCR at once and the hardware is not touched. FinalizeResult releases
 * the flag and passes the outcome to the caller's callback; it is reached from ResultReceived or
 * from a cancel made before the move finished.
 */
using System;
using ToolControlHardware.Communication.Commands;
using GuiShared;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.Commands;
using ToolControlSystem.Enums;
using Common;
using KeylessEntry.Menus;
using ToolControlSystem.LocalizedText;
namespace KeylessEntry.Hardware
{
    class KeylessEntryDeviceStateChanger : AbstractDeviceStateChanger
    {
        private readonly Action<ConditionCodes> mCallback;
        private readonly bool mIsLocking;
        private KeylessEntryHardware mKeylessEntryHardware;

        /// <summary>
        /// Static, so it gates every instance; it is guarded by mSomebodyIsActiveLock and cleared
        /// only in FinalizeResult.
        /// </summary>
        private static bool mSomebodyIsActive = false;
        private static object mSomebodyIsActiveLock = new object();
        internal KeylessEntryDeviceStateChanger(bool isLocking, IDeviceInfoBase deviceInfoBase, Action<ConditionCodes> callback) : base(deviceInfoBase, isLocking, !isLocking, true)
        {
            mCallback = callback;
            mIsLocking = isLocking;
        }
        public void ChangeState(KeylessEntryHardware hardware)
        {
            bool canStart = true;
            lock (mSomebodyIsActiveLock)
            {
                if (mSomebodyIsActive)
                {
                    canStart = false;
                }
                else
                {
                    mSomebodyIsActive = true;
                }
            }

            if (canStart)
            {
                // Stored before StartProcess because CheckPrecondition, SendStateChangeCommand and
                // the diagnostics callback all read it.
                mKeylessEntryHardware = hardware;
                Setup();
                StartProcess();
            }
            else
            {
                // Only the refused caller hears this; the flag stays owned by the instance already
                // running.
                mCallback?.Invoke(ConditionCodes.LockOperationTaggedWithCR); //locking or unlocking is already happening in the keyless entry device
            }
        }
        protected override ConditionLocations ErrorLocation => ConditionLocations.LockOperationWithCRFail;
        protected override void CancelInternal(bool continueWithError)
        {
            // The base's lock and the mFinished check mean a cancel that arrives after a result
            // reports nothing, so the caller is answered once.
            lock (mLockingObject)
            {
                if (!mFinished)
                {
                    // continueWithError picks CancelAttemptedWithError; otherwise the cancel is
                    // reported as UserCancelledProcess.
                    FinalizeResult(continueWithError ? ConditionCodes.CancelAttemptedWithError : ConditionCodes.UserCancelledProcess);
                }
            }
        }

        protected override bool CheckPrecondition()
        {
            // True only when the hardware, its hardware layer and the lock board interface are all
            // non-null.
            return (mKeylessEntryHardware?.HardwareLayer?.LockBoardPiInterface) != null;
        }

        protected override Action GetDiagnosticsLaunchCallback()
        {
            // With no hardware stored the base gets null; otherwise the callback opens the same
            // lock diagnostics item that the troubleshooting menu lists.
            return mKeylessEntryHardware != null ? () => KeylessEntryTroubleshootingMenuVM.GetLockDiagnosticsMenuButton(mDeviceInfoBase, mKeylessEntryHardware).SelectCommand.Execute(null) : (Action)null;
        }
        protected override string GetErrorMessage()
        {
            // Example: a lock gives "Lock FAILED", an unlock gives "Unlock FAILED".
            return (mIsLocking ? "Lock" : "Unlock") + " FAILED";
        }
        protected override string GetRetryMessage()
        {
            return GUIStrings.Retry;
        }
        protected override void ResultReceived(ConditionCodes result)
        {
            FinalizeResult(result);
        }

        private void FinalizeResult(ConditionCodes result)
        {
            // The flag is cleared before the callback runs, so a ChangeState made from inside the
            // callback can start.
            mFinished = true;
            lock (mSomebodyIsActiveLock)
            {
                mSomebodyIsActive = false;
            }

            mCallback?.Invoke(result);
        }

        protected override string SendNewModeResultLogString(CommandResults result)
        {
            return  mIsLocking ? $"Locking result {result}" : $"Unlocking result {result}";
        }
        protected override void SendStateChangeCommand(Action<CommandResults> callback)
        {
            // The command carries the direction and the callback the base passed in.
            mKeylessEntryHardware.HardwareLayer.LockBoardPiInterface.SendCommandToDevice(new MoveBoxLockCommand(mIsLocking, callback, 5000));
        }
        protected override void Setup()
        {
        }

        protected override bool InvokeCancelOnDiagnosticsLaunch => true;
        protected override void EventLogForFailedModeChange()
        {
            // Requests the buzzer, then saves a lock-failed or unlock-failed access log entry.
            mDeviceInfoBase.EventManager.GetEvent<GuiShared.Events.BuzzerRequestEvent>().Publish(1);
            var eventLog = mIsLocking ? ToolControlSystem.EventLog.Events.Device.AccessLogBuilder.LockFailedLock(mDeviceInfoBase.EventInfo) : ToolControlSystem.EventLog.Events.Device.AccessLogBuilder.LockFailedUnlock(mDeviceInfoBase.EventInfo);
            mDeviceInfoBase.SaveEventLogToDatabase(eventLog);
        }
    }
}
