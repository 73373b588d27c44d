using System;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.Hardware.Commands;
using GuiShared.Device.Hardware.DoorStatus;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlSystem.Enums;
using Common;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.Batteries;
using System.Linq;
using Timer = Common.Timers.OneShotTimer;

namespace GuiShared.Device.Hardware.BatteryControlBoard
{
    public class BatteryControlHW : AbstractHardwareCommandExecutor
    {
        /// <summary>
        /// Passed to the base executor as its retry count for each command.
        /// </summary>
        const int COMMAND_RETRY_ATTEMPTS = 2;
        public BatteryControlHW(IHardwareInterface hwInterface, BatteryControlConfig batteryConfig) : 
            base(hwInterface, "BatteryControl", COMMAND_RETRY_ATTEMPTS, 0, false)
        {
            // This provider is given supportsReset true, and the update handler subscribes to it
            // for automatic discharge control.
            BatteryStatusProvider = CreateMessageHandler(() => new BatteryStatusProvider(this, batteryConfig, true));
            mUpdateHandler = new BatteryStatusUpdateHandler(BatteryStatusProvider);
            DoorStatusProvider = CreateMessageHandler(() => new DoorStatusProvider(hwInterface, this));
        }

        public BatteryStatusProvider BatteryStatusProvider { get; }
        public DoorStatusProvider DoorStatusProvider { get; }
        readonly BatteryStatusUpdateHandler mUpdateHandler;
        
        /// <summary>
        /// Unsubscribes the update handler before the base class shuts down the executor.
        /// </summary>
        public override void Dispose()
        {
            mUpdateHandler.Dispose();
            
            base.Dispose();
        }
    }

    /// <summary>
    /// Turns battery eject mode on or off for software reasons: to discharge to the charge target,
    /// or to clear recoverable charge errors when running without AC.
    /// </summary>
    class BatteryStatusUpdateHandler : IDisposable
    {
        readonly IBatteryStatusProvider mProvider;
        /// <summary>
        /// Set before the start command is sent, and cleared only after a cancel succeeds. A failed
        /// cancel therefore gets retried on later updates.
        /// </summary>
        private bool mBatteryEjectModeForcedByChargeError = false;
        private bool mExternalBatteryRecoveryStarted = false;         // set to true after first recovery discharge event, indicates we've reset the weakest/oldest batteries and retried previous vulnerable batteries

        internal BatteryStatusUpdateHandler(IBatteryStatusProvider provider)
        {
            mProvider = provider;
            mProvider.BatteryStatusUpdated += Update;
        }

        public void Dispose()
        {
            mProvider.BatteryStatusUpdated -= Update; 
        }

        void Update(BatteryControlStatus newStatus)
        {
            if (newStatus == null)
            {
                Log.Write(Log.Type.Error, "Unexpected NULL status");
                return;
            }

            // When AC power returns, any software-forced eject is ended and recovery starts over
            // on the next outage.
            if (newStatus.AC_Present)
            {
                if (mBatteryEjectModeForcedByChargeError)
                {
                    Log.Write("Cancelling battery eject mode because AC power has been restored.");
                    CancelBatteryEjectMode();
                }
                mExternalBatteryRecoveryStarted = false;
                return;
            }

            // Is there any known recoverable error within range of the reset approach
            if (!newStatus.BatteryHasRecoverableChargeError)
            {
                // If there aren't any forcing condition for the battery, lets discharge batteries to maintain the ~80% charge target
                if (newStatus.ExternalBatteryMaxChargePercentage > 85)
                {
                    // any battery has high charge. Circuit is disabled due to charge being limited to 85%,
                    // and power may be lost, so start battery eject mode
                    if (newStatus.ChargerDisabled != BatteryChargerDisabledFlags.NONE_DISABLED)
                    {
                        Log.Write("Starting battery eject mode to regularly discharge all batteries.");
                        StartBatteryEjectMode();
                    }
                }
                else if (mBatteryEjectModeForcedByChargeError)
                {
                    Log.Write("Cancelling battery eject mode because batteries have been properly discharged.");
                    CancelBatteryEjectMode();
                    return;
                }
                return;
            }

            // If it's the UPS Battery Known Error that has been detected, let's try the discharge method to clear it
            if (newStatus.CanClearUpsChargeErrorByDischarging())   
            {
                if (mBatteryEjectModeForcedByChargeError)
                {
                    Log.Write("Cancelling battery eject mode to clear UPS charge error.");
                    CancelBatteryEjectMode();
                }
                return; 
            }

            // At this point if the ExternalBattery has any Known recoverable error,
            // we use the more aggresive forced battery eject mode to recover weakest batteries first.
            if (newStatus.ExternalBatteryHasRecoverableChargeError)
            {
                var dischargeTargetBatteries = newStatus.ValidBatteryStatuses.Where(b => b.CanClearChargeErrorByDischarging).ToList();
                // Maps slots to their charger pair index: slots 1,2 give 1, slots 3,4 give 2, and
                // slots 5,6 give 3.
                var slotParityGroups = dischargeTargetBatteries.Select(b => (b.Slot + 1) / 2).Distinct();
                // Note that All returns true on an empty set. If no battery can be cleared by
                // discharging, eject mode is still started.
                bool shouldRetrySweep = slotParityGroups.Select(ParityIdx => 
                                            newStatus.ChargerDisabled.IsChargerDisabled(ParityIdx)).All(disabled => disabled == true);
                if (shouldRetrySweep)
                {
                    //every slot pair has been blocked. Reset them all at once just in case
                    Log.Write("Starting battery eject mode to regularly discharge all batteries.");
                    StartBatteryEjectMode();
                }
                else if ((mBatteryEjectModeForcedByChargeError) && !mExternalBatteryRecoveryStarted)
                {
                    // cancel out if our reset circuits are good and we're now on the rest of the batteries
                    Log.Write("Cancelling battery eject mode to recover weakest batteries with errors first.");
                    CancelBatteryEjectMode();
                }
                mExternalBatteryRecoveryStarted = true;
                return;
            }

            return;    // should never reach here
        }

        private void StartBatteryEjectMode()
        {
            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
            {
                // Set before the request is sent, so the next update can cancel even if this start
                // fails.
                mBatteryEjectModeForcedByChargeError = true;
                mProvider.SetBatteryEjectMode(true, false, result =>
                {
                    if (result != ConditionCodes.AOK) Log.Write($"Failed to set BatteryEjectMode: {result}");
                });
            });
        }
        private void CancelBatteryEjectMode()
        {
            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
            {
                mProvider.SetBatteryEjectMode(false, false, (result) =>
                {
                    if (result == ConditionCodes.AOK)
                    {
                        mBatteryEjectModeForcedByChargeError = false; 
                    }
                    else
                    {
                        Log.Write($"Failed to cancel BatteryEjectMode: {result}");
                    }
                });
            });
        }
    }
}
