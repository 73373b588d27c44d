/*
 * Simulates battery charging for a lock-board hardware variant. Each update first works out which
 * external chargers are disabled, using the power-not-good bits, the UPS-slot battery in slot 1,
 * and the AC and eject states. It then passes that charger status to every simulated battery. When
 * asked, it also advances charge levels and picks which batteries drain.
 */
using System.Linq;
using ToolControlHardware.Batteries;
using ToolControlSystem.Enums;
using ToolControlHardware.LockBoardPi;

namespace GuiShared.Device.Hardware.Mocks
{
    public class LockBoardPiBatterySystemSimulatorVM : AbstractBatterySystemSimulatorVM
    {
        public LockBoardPiBatterySystemSimulatorVM(IDeviceInfoBase info, BatteryControlConfig initialConfig,
            bool supportsBatterySystemReset = false) : base(info, initialConfig, supportsBatterySystemReset)
        {
        }

        /// <summary>
        /// The override value is fixed at true.
        /// </summary>
        protected override bool ReportPowerNotGoodBits => true;

        protected override void UpdateBatteryStatus_SpecificHardware(bool updateChargeLevels)
        {

            // The first power-not-good entry is passed with the UPS-slot battery in slot 1 (null
            // when there is none), and the remaining entries with the full battery list.
            mBatteryChargerDisabledFlags = ProcessBatteryStatus.DetermineExternalChargerDisables(mPwrNotGood[0], (IBattery)Batteries.FirstOrDefault(b => b.Battery.UpsSlot && b.Battery.Slot == 1),
                mPwrNotGood.Skip(1).ToArray(), Batteries.Cast<IBattery>().ToList(), AC_PluggedIn, mBatteryEjectModeActive);
            foreach (BatterySimulatorVM bsvm in Batteries)
            {
                // UPS-slot batteries are never marked charger-disabled here; external batteries
                // use their slot's disable flag.
                bsvm.ChargerStatusChanged(AC_PluggedIn, GetPowerNotGoodBitForBattery(bsvm.Battery), !bsvm.Battery.UpsSlot && mBatteryChargerDisabledFlags.IsExternalBatteryDisabled(bsvm.Battery.Slot));
            }

            // Highest charge among discharging external batteries, or 0 when none are discharging,
            // because DefaultIfEmpty yields a single null entry.
            int maxDischargingExternalBatteryCharge = Batteries.Where(b => !b.Battery.UpsSlot && b.Battery.BatteryState == BatteryState.DISCHARGING).DefaultIfEmpty().Max(b => b?.Battery.ChargeLevel ?? 0);
            if (updateChargeLevels)
            {
                // True when a discharging UPS battery holds more charge than every discharging
                // external battery and that maximum is below 800; for example, UPS 900 and
                // externals at 700 gives true.
                bool spoofChargeLevelDecrease = (Batteries.Any(b => b.Battery.UpsSlot && b.Battery.BatteryState == BatteryState.DISCHARGING && b.Battery.ChargeLevel > maxDischargingExternalBatteryCharge) && maxDischargingExternalBatteryCharge < 800);
                // When false, the UPS battery drains according to its own state and no external
                // battery drains.
                bool hasChargingExternalBatteries = HasExternalBatteries && !spoofChargeLevelDecrease;
                foreach (BatterySimulatorVM bSim in Batteries)
                {
                    bool discharging;
                    if (bSim.Battery.UpsSlot)
                    {
                        discharging = (bSim.Battery.BatteryState == BatteryState.DISCHARGING && !hasChargingExternalBatteries);
                    }
                    else
                    {
                        // Only external batteries tied at the highest charge drain, so equal
                        // batteries drain together.
                        discharging = (hasChargingExternalBatteries &&
                                       bSim.Battery.BatteryState == BatteryState.DISCHARGING &&
                                       bSim.Battery.ChargeLevel == maxDischargingExternalBatteryCharge);
                    }
                    bSim.UpdateChargeLevel(discharging);
                }
            }
        }
    }
}
