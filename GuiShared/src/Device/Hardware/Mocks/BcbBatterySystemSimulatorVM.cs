/*
 * Drives the battery simulators for BCB hardware. Each status update recomputes which external
 * chargers BehaviorMock disables, pushes the AC and disable state to every battery, and optionally
 * steps charge levels.
 */
using System.Linq;
using ToolControlHardware.Batteries;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.Mocks
{
    public class BcbBatterySystemSimulatorVM : AbstractBatterySystemSimulatorVM
    {
        public BcbBatterySystemSimulatorVM(IDeviceInfoBase info, BatteryControlConfig initialConfig, bool supportsBatterySystemReset = true) : base(info, initialConfig, supportsBatterySystemReset) { }

        protected override void UpdateBatteryStatus_SpecificHardware(bool updateChargeLevels)
        {
            mBatteryChargerDisabledFlags = BehaviorMock.DetermineExternalChargerDisables(Batteries.ToList(), AC_PluggedIn, mBatteryEjectModeActive);
            foreach (var batt in Batteries)
            {
                // UPS batteries are never charger-disabled here, and power-not-good is always
                // passed as false.
                batt.ChargerStatusChanged(AC_PluggedIn, false, !batt.Battery.UpsSlot && mBatteryChargerDisabledFlags.IsExternalBatteryDisabled(batt.Battery.Slot));
            }

            if (updateChargeLevels)
            {
                var extBatts = Batteries.ToList();
                // Only the discharging battery with the highest level drains, and tied batteries
                // all drain. For example, with discharging levels of 900 and 700, only the 900
                // battery drops. With none discharging, the maximum falls back to 0.
                var maxDischargingBatteryCharge =
                    extBatts.Where(b => b.Battery.BatteryState == BatteryState.Discharging).DefaultIfEmpty().Max(b => b?.Battery.ChargeLevel ?? 0);

                extBatts
                    .ForEach(batt => batt.UpdateChargeLevel(batt.Battery.BatteryState == BatteryState.Discharging && batt.Battery.ChargeLevel == maxDischargingBatteryCharge));
            }
        }
    }
}
