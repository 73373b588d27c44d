/*
 * Drives a device into a new state and handles failure through a dialog that can retry it.
 * StartProcess checks the subclass precondition and sends the state change command with
 * OnSendNewModeResult as its callback. Success closes any open failure dialog and reports success;
 * a fatal error requests hard error recovery; any other failure opens a LockFailDialogVM, or tells
 * an existing one that the retry failed. The dialog receives this object as its
 * IDeviceStateChangeRetry, so its retry and cancel actions call back into Retry and Cancel.
 */
using System;
using Common.EventAggregator.Events;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.Device.Hardware.LockDiagnostics;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware
{
    public abstract class AbstractDeviceStateChanger : IDeviceStateChangeRetry
    {
        protected readonly IDeviceInfoBase mDeviceInfoBase;

        protected readonly bool mAllowShutdown;
        protected readonly bool mAllowContinueWithError;
        protected readonly bool mAllowCancel;
        protected bool mFinished = false;
        protected readonly object mLockingObject = new object();

        LockFailDialogVM mFailureDialogVM = null;

        protected AbstractDeviceStateChanger(IDeviceInfoBase deviceInfoBase
            , bool allowShutdown
            , bool allowContinueWithError
            , bool allowCancel
            )
        {
            mDeviceInfoBase = deviceInfoBase;
            mAllowContinueWithError = allowContinueWithError;
            mAllowShutdown = allowShutdown;
            mAllowCancel = allowCancel;
        }

        /// <summary>
        /// Called by the failure dialog; re-runs the whole process, including the precondition
        /// check.
        /// </summary>
        public void Retry()
        {
            StartProcess();
        }

        /// <summary>
        /// Closes the dialog first so that a cancel never leaves a failure dialog on screen, then
        /// lets the subclass decide how to finish.
        /// </summary>
        public void Cancel(bool continueWithError)
        {
            if (mFailureDialogVM != null)
            {
                mFailureDialogVM.Close();
                mFailureDialogVM = null;
            }

            CancelInternal(continueWithError);
        }

        protected abstract void SendStateChangeCommand(Action<CommandResults> callback);

        protected abstract Action GetDiagnosticsLaunchCallback();
        protected abstract string SendNewModeResultLogString(CommandResults result);
        protected abstract string GetRetryMessage();
        protected abstract string GetErrorMessage();

        protected virtual void EventLogForFailedModeChange()
        {
        }

        protected abstract bool CheckPrecondition();

        protected void StartProcess()
        {
            // If the precondition fails, no command is sent and no callback runs.
            if (CheckPrecondition())
            {
                SendStateChangeCommand(OnSendNewModeResult);
            }
        }

        protected void OnSendNewModeResult(CommandResults result)
        {
            Common.Log.Write(SendNewModeResultLogString(result));
            if (result == CommandResults.Success)
            {
                lock (mLockingObject)
                {
                    if (mFailureDialogVM != null)
                    {
                        mFailureDialogVM.Close();
                        mFailureDialogVM = null;
                    }

                    // Reported while still holding the lock, after the dialog is closed, so the
                    // dialog state and the success report change together.
                    ResultReceived(ConditionCodes.UNCATEGORIZED__SUCCESS);
                }
            }
            else
            {
                try
                {
                    // A failure while writing the event log is logged and does not stop the
                    // failure handling below.
                    EventLogForFailedModeChange();
                }
                catch (Exception e)
                {
                    Common.Log.Write(e);
                }

                if (result == CommandResults.FatalError)
                {
                    // A fatal error skips the dialog entirely.
                    AbstractDeviceStateManagerBase.RequestHardErrorRecovery(ErrorLocation, mDeviceInfoBase);
                }
                else
                {
                    // The first failure creates and launches the dialog; a failure after the user
                    // pressed retry reuses the open dialog and informs it through RetryCallback.
                    if (mFailureDialogVM == null)
                    {
                        mFailureDialogVM = CreateLockFailureDialog();
                        mFailureDialogVM.Launch();
                    }
                    else
                    {
                        mFailureDialogVM.RetryCallback();
                    }
                }
            }
        }

        protected virtual LockFailDialogVM CreateLockFailureDialog()
        {
            // The allow flags passed from the constructor decide which choices the dialog offers,
            // and the error and retry texts come from the subclass.
            return new LockFailDialogVM(mDeviceInfoBase, GetErrorMessage(), GetRetryMessage(), this,
                GetDiagnosticsLaunchCallback(), mAllowContinueWithError, mAllowShutdown, mAllowCancel,
                    InvokeCancelOnDiagnosticsLaunch, true);
        }

        protected virtual bool InvokeCancelOnDiagnosticsLaunch => false;

        protected abstract ConditionLocations ErrorLocation { get; }

        protected abstract void ResultReceived(ConditionCodes result);

        protected abstract void CancelInternal(bool continueWithError);

        protected abstract void Setup();
    }
}
