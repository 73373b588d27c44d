using System;

namespace GuiShared
{
    public static class DisplayManagerBaseExtensions
    {
        /// <summary>
        /// One line naming the system (and optionally the software version) with the UTC time,
        /// as shown on error screens and diagnostics.
        /// </summary>
        public static string IdAndTimeStamp(this IDisplayManagerBase info, bool includeVersion = false, string systemIdentifierOverride = null)
        {
            var id = systemIdentifierOverride ?? info.SystemIdentifier;
            if (includeVersion)
            {
                id += " 9.18.1.0403";
            }

            return $"{id}  {DateTime.UtcNow:yy/MM/dd HH:mm}";
        }
    }
}
