/*
 * Defines seven battery states plus alias names, and four predicates that classify a state. Every
 * alias is given the value of a base member, so at runtime an alias is the same value as its base,
 * and each predicate's switch handles it through the base case; stored alias names cannot be told
 * apart. Each predicate throws NotImplementedException for any value outside the seven, such as a
 * cast integer, so a new base state needs a case in all four switches.
 */
using System;

namespace ToolControlSystem.Enums
{
    public enum BatteryState
    {
        Connected,
        Charging,
        Discharging,
        Idle,
        Disconnected,
        PowerFault,
        PowerFaultDisconnected,

        // Names the status decoder, the displays and the simulators use.
        ConnectedNotCharging = Connected,
        Full = Connected,
        BATTERY_NORMAL = Connected,
        ConnectedCharging = Charging,
        BatteryCharging = Charging,
        BATTERY_CHARGING = Charging,
        DisconnectedByUser = Discharging,
        DISCHARGING = Discharging,
        BATTERY_DISCHARGING = Discharging,
        NotPresent = Idle,
        Disabled = Idle,
        DisconnectedBatteryPresent = Disconnected,
        Removed = Disconnected,
        BatteryRemoved = Disconnected,
        BATTERY_MISSING = Disconnected,
        NotGood_Inserted = PowerFault,
        BatteryFaulted = PowerFault,
        ChargeError = PowerFault,
        NotGood_NotInserted = PowerFaultDisconnected,
        BatteryFaultedRemoved = PowerFaultDisconnected
    }

    public static class BatteryStateExtensions
    {
        /// <summary>
        /// True only for Connected, Charging, Discharging or Idle when powerNotGood is false; for
        /// example, Idle with powerNotGood true gives false.
        /// </summary>
        public static bool CanDischarge(this BatteryState batteryState, bool powerNotGood)
        {
            switch (batteryState)
            {
                case BatteryState.Connected:
                case BatteryState.Charging:
                case BatteryState.Discharging:
                case BatteryState.Idle:
                    if (powerNotGood)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                case BatteryState.Disconnected:
                case BatteryState.PowerFault:
                case BatteryState.PowerFaultDisconnected:
                    return false;
                default:
                    // Reached only by values outside the seven base states; aliases never land
                    // here because they share base values.
                    throw new NotImplementedException(batteryState.ToString());
            }
        }

        public static bool IsPoweredOff(this BatteryState batteryState)
        {
            switch (batteryState)
            {
                case BatteryState.Connected:
                case BatteryState.Charging:
                case BatteryState.Discharging:
                    return false;
                // Idle counts as powered off here, although CanDischarge can still return true for
                // it.
                case BatteryState.Idle:
                case BatteryState.Disconnected:
                case BatteryState.PowerFault:
                case BatteryState.PowerFaultDisconnected:
                    return true;
                default:
                    throw new NotImplementedException(batteryState.ToString());
            }
        }

        public static bool IsBatteryPresent(this BatteryState batteryState)
        {
            switch (batteryState)
            {
                case BatteryState.Connected:
                case BatteryState.Charging:
                case BatteryState.Discharging:
                case BatteryState.Idle:
                // PowerFault keeps the battery present, while PowerFaultDisconnected reports it
                // absent; HasPowerFault is true for both.
                case BatteryState.PowerFault:
                    return true;
                case BatteryState.Disconnected:
                case BatteryState.PowerFaultDisconnected:
                    return false;
                default:
                    throw new NotImplementedException(batteryState.ToString());
            }
        }

        public static bool HasPowerFault(this BatteryState batteryState)
        {
            switch (batteryState)
            {
                case BatteryState.Connected:
                case BatteryState.Charging:
                case BatteryState.Discharging:
                case BatteryState.Idle:
                case BatteryState.Disconnected:
                    return false;
                case BatteryState.PowerFault:
                case BatteryState.PowerFaultDisconnected:
                    return true;
                default:
                    throw new NotImplementedException(batteryState.ToString());
            }
        }
    }
}
