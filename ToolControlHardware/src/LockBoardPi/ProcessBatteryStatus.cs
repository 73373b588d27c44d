/*
 * Decides which external chargers to switch off, based on the UPS and external battery states and
 * each charger's power-good signal. Batteries are grouped two per charger across three chargers.
 */
using System.Linq;

using ToolControlHardware.Batteries;

namespace ToolControlHardware.LockBoardPi {
  public static class ProcessBatteryStatus {
    public static BatteryChargerDisabledFlags DetermineExternalChargerDisables(bool upsChargerPowerNotGood, IBattery upsBattery, bool[] externalChargersPowerNotGood, System.Collections.Generic.List<IBattery> batteriesExternal, bool acPresent, bool batteryEjectMode) {
      var foundBatteryInErrorNeedingDischarge = batteriesExternal.Any(b => b.CanClearChargeErrorByDischarging(true));
      // Checks run in order and the first match wins. Eject mode, AC present or a bad UPS charger
      // leave every charger on. All chargers turn off if the UPS battery can clear a charge error
      // by discharging, or if it is above 85% while no external battery needs that. Otherwise any
      // external battery above 85% keeps them all on.
      if (batteryEjectMode || acPresent || upsChargerPowerNotGood) {
        return BatteryChargerDisabledFlags.None;
      } else if (upsBattery.CanClearChargeErrorByDischarging(!upsChargerPowerNotGood)) {
        return BatteryChargerDisabledFlags.All;
      } else if (!foundBatteryInErrorNeedingDischarge && !upsChargerPowerNotGood && (upsBattery.ChargePercentage > 85)) {
        return BatteryChargerDisabledFlags.All;
      } else if (!foundBatteryInErrorNeedingDischarge && batteriesExternal.Any(b => b.ChargePercentage > 85)) {
        return BatteryChargerDisabledFlags.None;
      } else {
        // Each charger's pair of batteries (indexes 2i and 2i+1) counts only batteries above
        // charge level 800. Chargers are visited by the lowest level among error-clearable
        // batteries (10000 if none), then by lowest total. After two valid batteries are counted
        // from chargers with good power, each later charger is disabled. Example: if the first
        // charger visited has two valid batteries, the other two are disabled.
        var disabledChargerFlags = BatteryChargerDisabledFlags.None;
        var nTotalValidBatteries = 0;
        (from chgIdx in Enumerable.Range(0, 3)
        let batteries2 = batteriesExternal.Skip(chgIdx * 2).Take(2).Where(b => b.ChargeLevel > 800).ToList()
        select (
          chargerFlag: (chgIdx + 1).GetFlagForChargerIndex()
          , chgPowerNotGood: externalChargersPowerNotGood[chgIdx]
          , sumChargeLevel: batteries2.Select(b => b.ChargeLevel).DefaultIfEmpty().Sum()
          , batteries2Count: batteries2.Count
          , minChargeLevel: batteries2.Where(b => b.CanClearChargeErrorByDischarging(true)).Select(b => b.ChargeLevel).DefaultIfEmpty(10000).Min()
        ) into x
        orderby x.minChargeLevel, x.sumChargeLevel
        select x
        ).ToList().ForEach(x => {
          if (nTotalValidBatteries >= 2) {
            disabledChargerFlags |= x.chargerFlag;
          } else if (!disabledChargerFlags.HasFlag(x.chargerFlag)) {
            if (!x.chgPowerNotGood) nTotalValidBatteries += x.batteries2Count;
          }
        });
        return disabledChargerFlags;
      }
    }
  }
}
