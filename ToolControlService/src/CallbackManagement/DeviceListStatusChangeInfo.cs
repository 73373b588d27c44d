using System.Collections.Generic;

namespace ToolControlService.CallbackManagement
{
    /// <summary>
    /// Devices whose channel has just opened (IsConnecting) or closed.
    /// </summary>
    public class DeviceListStatusChangeInfo
    {
        public DeviceListStatusChangeInfo(IEnumerable<string> serialNumbers, bool isConnecting)
        {
            SerialNumbers = serialNumbers;
            IsConnecting = isConnecting;
        }

        public IEnumerable<string> SerialNumbers { get; }

        public bool IsConnecting { get; }
    }
}
