/*
 * Keeps one mutable battery-control status built from hardware status payloads, and controls the
 * board's battery eject mode. After a payload parses, a register refresh reads safety and charging
 * status from each battery marked pending. It issues one command at a time on background tasks,
 * then raises BatteryStatusUpdated with a validated copy. Eject mode is held as a user flag and a
 * software flag, and the device is always sent their OR. The requester's flag is reverted if that
 * command fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ToolControlHardware.Batteries;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem.Enums;
using Common;
using static ToolControlHardware.Batteries.ATC_Batt_2_04850A;
using Timer = Common.Timers.OneShotTimer;
using GuiShared.Device.Hardware.Commands;
using GuiShared.Device.Hardware.Interfaces;

namespace GuiShared.Device.Hardware.BatteryStatus
{
    public class BatteryStatusProvider : IBatteryStatusProvider, IHardwareMessageHandler
    {
        readonly IHardwareCommandExecuter mCommandExecutor;
        /// <summary>
        /// Updated in place by every payload; subscribers only ever receive copies of it.
        /// </summary>
        readonly BatteryControlStatus mBatteryStatusTracker;
        private bool mBatteryEjectModeRequestedByUser = false;
        private bool mBatteryEjectModeForcedBySoftware = false;

        public event Action<BatteryControlStatus> BatteryStatusUpdated;

        public bool SupportsBatterySystemReset { get; }

        public BatteryStatusProvider(IHardwareCommandExecuter commandExecutor, BatteryControlConfig batteryConfig, bool supportsReset)
        {
            SupportsBatterySystemReset = supportsReset;
            mCommandExecutor = commandExecutor;
            mBatteryStatusTracker = new BatteryControlStatus(batteryConfig);
        }

        /// <summary>
        /// Claims only BatteryControlStatusResponse and returns false for anything else, so other
        /// handlers can take those commands.
        /// </summary>
        public bool HardwareMessageHandler(HardwareCommands command, byte[] payload)
        {
            switch (command)
            {
                case HardwareCommands.BatteryControlStatusResponse:
                    ProcessBatteryControlStatusResponse(payload);
                    break;

                default:
                    return false;
            }

            return true;
        }

        readonly object mSetBatteryEjectModeLock = new object();
        /// <summary>
        /// Example: the user enables eject mode, then software cancels. wasActive is true, byEither
        /// is still true and isEjectMode is false, so AOK is reported and no command is sent. When
        /// the user then cancels, byEither becomes false and the else branch sends false to the
        /// device.
        /// </summary>
        public void SetBatteryEjectMode(bool isEjectMode, bool isUserRequest, Action<ConditionCodes> resultCallback)
        {
            lock (mSetBatteryEjectModeLock)
            {
                bool wasActive = mBatteryEjectModeRequestedByUser || mBatteryEjectModeForcedBySoftware;
                if (isUserRequest) mBatteryEjectModeRequestedByUser = isEjectMode;
                else mBatteryEjectModeForcedBySoftware = isEjectMode;

                bool byEither = mBatteryEjectModeRequestedByUser || mBatteryEjectModeForcedBySoftware;
                // Off before and after, so there is no state change to send.
                if (!byEither && !wasActive)
                {
                    Log.Write($"Battery Eject mode not active ... ignoring cancel request ({nameof(isUserRequest)}={isUserRequest})");
                    resultCallback?.Invoke(ConditionCodes.AOK);
                }
                else if (byEither && !isEjectMode)
                {
                    Log.Write($"Battery eject cancel request overridden ({nameof(isUserRequest)}={isUserRequest})");
                    resultCallback?.Invoke(ConditionCodes.AOK);
                }
                else
                {
                    // Sends the combined state, not isEjectMode, so one requester's cancel cannot
                    // turn off the other's request.
                    mCommandExecutor.SendCommandToDevice(new SetBatteryEjectModeCommand(byEither, (result) =>
                    {
                        if (result == CommandResults.Success)
                        {
                            resultCallback?.Invoke(ConditionCodes.AOK);
                        }
                        else
                        {
                            // On failure, the requester's flag is set to the opposite of what it
                            // asked for, and the callback reports timeout or command failure as
                            // separate codes.
                            if (isUserRequest) mBatteryEjectModeRequestedByUser = !isEjectMode;
                            else mBatteryEjectModeForcedBySoftware = !isEjectMode;
    
                            // UI depends on this parsing, so don't change these!
                            if (result == CommandResults.Timeout) resultCallback?.Invoke(ConditionCodes.FAILED_DUE_TO_TIMEOUT);
                            else resultCallback?.Invoke(ConditionCodes.FAILED_DUE_TO_COMMAND_FAILURE);    
                        }
                    }));    
                }
            }
        }

        public void ProcessBatteryControlStatusResponse(byte[] payload)
        {
            // Nothing is refreshed or raised when the payload fails to parse.
            if (mBatteryStatusTracker.ExtractFromHealthPayload(payload)) 
                RefreshBatteryStatusRegisters(() => 
            {
                // The copy is taken after the refresh, so it includes the register values just
                // read. Later payloads cannot change what subscribers hold.
                BatteryControlStatus copy = new BatteryControlStatus(mBatteryStatusTracker);
                // The update is raised only when validation finds zero problems; otherwise the
                // report is logged and subscribers hear nothing.
                if (BatteryControlStatusValidator.Validate(copy, out string report).Count == 0) 
                    BatteryStatusUpdated?.Invoke(copy); 
                else Log.Write(Log.Type.Error, report);
            });
        }

        public bool ReportErrorStateHandler(ReportErrorStateErrors error)
        {
            return false;
        }

        readonly object RefreshBatteryStatusRegistersLock = new object();
        bool RefreshBatteryStatusRegistersActive = false;
        Timer mRefreshBatteryStatusTimer = null;
        void RefreshBatteryStatusRegisters(Action onFinishedCallback)
        {
            // Other executors skip the register reads and finish at once.
            if (!(mCommandExecutor is BatteryControlBoard.BatteryControlHW))
            {
                onFinishedCallback?.Invoke();
                return;
            }

            lock (RefreshBatteryStatusRegistersLock)
            {
                // A concurrent request skips the reads but still runs its callback on a background
                // task, so a status update is still raised from current values.
                if (RefreshBatteryStatusRegistersActive)
                {
                    Log.Write("Ignoring refresh request while previous request is active");
                    BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(onFinishedCallback);
                    return;
                }

                RefreshBatteryStatusRegistersActive = true;
            }

            // Batteries are marked pending only when no timer is running. Within the timer window,
            // only batteries already pending are read.
            if (mRefreshBatteryStatusTimer == null)
            {
                mBatteryStatusTracker.BatteryStatuses.ToList().ForEach(bat => bat.PendStatusUpdates());

                // 300000 ms normally, or 60000 ms when a recoverable charge error exists and AC is
                // absent, so the next marking pass comes sooner.
                int delay = 5 * 60 * 1000;  // 5 minutes; This is a time in which a recently detached/attached battery with an error would not be detected
                if (mBatteryStatusTracker.BatteryHasRecoverableChargeError && !mBatteryStatusTracker.AC_Present)
                    delay = 60 * 1000; // 1 minute

                // The timer clears its own reference on expiry, which lets the next refresh mark
                // every battery again.
                mRefreshBatteryStatusTimer = new Timer(() =>
                    {
                        mRefreshBatteryStatusTimer.Dispose();
                        mRefreshBatteryStatusTimer = null;
                    }, delay);

                mRefreshBatteryStatusTimer.Start();
            }

            // A snapshot of the batteries to read; the chain drains this queue one battery at a
            // time.
            var batteriesNeedingRefresh = new Queue<BatteryDisplay>(mBatteryStatusTracker.BatteryStatuses.Where(b => b.IsStatusUpdatePending()).ToList());

            void refreshNextBattery()
            {
                if (batteriesNeedingRefresh.Count == 0)
                {
                    // Clears the active flag before the callback, so a refresh triggered from the
                    // callback is not rejected.
                    RefreshBatteryStatusRegistersActive = false;
                    onFinishedCallback?.Invoke();
                    return;
                }

                BatteryDisplay nextBattery = batteriesNeedingRefresh.Dequeue();

                // Slots 1–2 map to circuit A, 3–4 to B and 5–6 to C. UPS slots and any other slot
                // number stay on the UPS circuit.
                GetSmbRegister.ChargeCircuit chargeCircuit = GetSmbRegister.ChargeCircuit.UPS;
                if (!nextBattery.UpsSlot)
                {
                    switch (nextBattery.Slot)
                    {
                        case 1:
                        case 2: chargeCircuit = GetSmbRegister.ChargeCircuit.A; break;

                        case 3:
                        case 4: chargeCircuit = GetSmbRegister.ChargeCircuit.B; break;

                        case 5:
                        case 6: chargeCircuit = GetSmbRegister.ChargeCircuit.C; break;
                    }
                }

                // Odd slots use the alternate SMB target and even slots use the main one; for
                // example, slot 3 is alternate and slot 4 is main.
                GetSmbRegister.SmbTargetDevices batterySlot = (1 == ((nextBattery.Slot) % 2)) ? GetSmbRegister.SmbTargetDevices.ExternalSmbAltSlot : GetSmbRegister.SmbTargetDevices.ExternalSmbMainSlot;

                // Two reads per battery, safety status first, then charging status.
                var statusesToGet = new Queue<(ATC_Batt_2_04850A.Commands command, Action<int> setter)>(
                    new List<(ATC_Batt_2_04850A.Commands command, Action<int> setter)>()
                    {
                        (ATC_Batt_2_04850A.Commands.SAFETY_STATUS, (value) => nextBattery.UpdateSafetyStatus(value)),
                        (ATC_Batt_2_04850A.Commands.CHARGING_STATUS, (value) => nextBattery.UpdateChargingStatus(value)) 
                    });

                // define local recurssive status getter
                void getNextStatus()
                {
                    // When both reads are done, control passes to the next battery, so all reads
                    // run strictly in sequence.
                    if (statusesToGet.Count == 0)
                    {
                        refreshNextBattery();
                        return;
                    }
                    var (command, setter) = statusesToGet.Dequeue();
                    BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() => 
                    {
                        // A send that throws is caught here, on the task, so the chain goes on.
                        try
                        {
                            // A 100 ms pause precedes every register read.
                            Thread.Sleep(100);
                            mCommandExecutor.SendCommandToDevice(new GetSmbRegisterCommand(mCommandExecutor is BatteryControlBoard.BatteryControlHW, chargeCircuit, batterySlot, (int)command, (r, value, a) =>
                            {
                                // A failed read leaves the previous value in place, and the chain
                                // continues either way.
                                if (r == CommandResults.Success) setter(value);
                                getNextStatus();
                            }));
                        }
                        catch (Exception e)
                        {
                            Log.Write($"{nextBattery.Slot}: {e}");
                            getNextStatus();
                        }
                    });
                }
                // make initial call to local recursive function
                getNextStatus();
            }

            // The chain starts on a background task, so the response handler returns without
            // waiting for the reads.
            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(refreshNextBattery);
        }
    }
}
