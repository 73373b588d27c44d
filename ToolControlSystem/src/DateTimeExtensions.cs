/*
 * Converts between DateTime and Unix epoch seconds.
 */
using Newtonsoft.Json;
using System;

namespace ToolControlSystem.Extensions
{
    public static class DateTimeExtensions
    {
        public static long ToEpoch(this DateTime theDate)
        {
            // A Utc DateTime uses offset zero. A Local or Unspecified one is treated as local
            // time, so the resulting seconds depend on the machine's time zone.
            return new DateTimeOffset(theDate).ToUnixTimeSeconds();
        }

        public static DateTime FromEpochToDateTime(this long epoch)
        {
            // The result is always DateTimeKind.Utc, so converting a local time to epoch and back
            // returns the UTC equivalent.
            return DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime;
        }
    }
}
