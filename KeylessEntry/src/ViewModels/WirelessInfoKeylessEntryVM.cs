/*
 * Wireless info screen fed with the wireless config output. On Windows the lines pass to the base
 * unchanged. Elsewhere the line containing "multicast TXQ:" and the two lines after it are
 * removed, and every remaining line is split at double spaces before the base handles them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Common;
using GuiShared;
using DynamicData;
using ToolControlSystem.LocalizedText;

namespace KeylessEntry.ViewModels
{
    internal class WirelessInfoKeylessEntryVM : BaseEmbeddedInfoDisplayVM
    {
        public WirelessInfoKeylessEntryVM(IDeviceInfoBase info, Action<object> finishedCallback)
          : base(GUIStrings.WirelessInfo, NetworkHelper.GetWirelessConfigOutput(false), info, finishedCallback)
        {

        }

        protected override IEnumerable<string> GetInfoLines(IEnumerable<string> infoLines)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Not supported
                return base.GetInfoLines(infoLines);
            }

            var list = infoLines.ToList();

            // Only the first line containing the marker is looked for.
            var line6 = list.FirstOrDefault(line => line.Contains("multicast TXQ:"));
            if (line6 != null)
            {
                var index = list.IndexOf(line6);
                list.RemoveMany([list[index], list[index + 1], list[index + 2]]);
            }

            // Example: "ESSID  Mode" becomes two entries, "ESSID" and "Mode".
            return base.GetInfoLines(list.SelectMany(line => line.Split("  ")));
        }
    }
}
