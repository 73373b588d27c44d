using System;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Interfaces
{
    /// <summary>
    /// Sends hardware commands to one device, one at a time.
    /// </summary>
    public interface IHardwareCommandExecuter : IDisposable
    {
        int DeviceId { get; }
        void SendCommandToDevice(IGenericCommandProvider<HardwareCommands> provider);
    }
}
