/*
 * A scan-request view model for badges that plugs the device-config source filter into the base
 * class. Scans from sources excluded from employee badge scanning are rejected.
 */
using Common;
using Database.Update;
using System;
using ToolControlSystem.Wcf;
using GuiShared.ViewModels;

namespace GuiShared.Device.Employees
{
    public class DeviceBadgeScanRequestVM : UserScanRequestVM
    {
        public DeviceBadgeScanRequestVM(string userPrompt, Action<string> callback, 
            IDeviceInfoBase info, int milliSecToShow = 10000, bool speakUserPrompt = false) : 
            base(userPrompt, callback, info, milliSecToShow, speakUserPrompt, data => BadgeScanHelpers.IsValidBadgeScanData(data, info))
        {
        }
    }
}
