/*
 * Computes which external battery chargers to disable when neither AC power nor battery eject mode
 * is active.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlHardware.Batteries;

namespace GuiShared.Device.Hardware.Mocks
{
    // this class mimicks the behavior engineered into actual hardware to help us simulate it in software
    public static class BehaviorMock
    {
        private const int MAX_EXT_BATTERY_START_CHG_LEVEL = 800;

        public static BatteryChargerDisabledFlags DetermineExternalChargerDisables(List<BatterySimulatorVM> batteriesExternal, bool acPresent, bool batteryEjectMode)
        {
            if (batteryEjectMode || acPresent)
                return BatteryChargerDisabledFlags.NoneDisabled;

            BatteryChargerDisabledFlags disabledChargerFlags = BatteryChargerDisabledFlags.NoneDisabled;
            var nTotalValidBatteries = 0;

            // Batteries are paired by list position into chargers 1-3 (indexes 0-1, 2-3 and 4-5),
            // counting only those above MAX_EXT_BATTERY_START_CHG_LEVEL. Groups are visited from
            // the lowest summed charge; once two counted batteries have been reached, every later
            // group's charger is disabled. For example, with sums of 0, 1700 (two batteries) and
            // 1800, the third charger is disabled.
            new[] {0, 1, 2}
                .Select(chgIdx => (flag: (chgIdx + 1).GetFlagForChargerIndex(), batts: batteriesExternal.Skip(chgIdx * 2).Take(2).Where(b => b.ChargeLevel > MAX_EXT_BATTERY_START_CHG_LEVEL).ToList()))
                .Select(x => (x.flag, charge: x.batts.Select(b => b.ChargeLevel).DefaultIfEmpty().Sum(), n: x.batts.Count))
                .OrderBy(x => x.charge)
                .ToList()
                .ForEach(x =>
                {
                    if (nTotalValidBatteries >= 2)
                        disabledChargerFlags |= x.flag;
                    else if (!disabledChargerFlags.HasFlag(x.flag))
                        nTotalValidBatteries += x.n;
                });

            return disabledChargerFlags;
        }
    }
}
