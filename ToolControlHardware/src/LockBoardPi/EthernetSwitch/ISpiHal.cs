using System;
using System.Threading.Tasks;

namespace ToolControlHardware.LockBoardPi.EthernetSwitch
{
    /// <summary>
    /// An SPI bus that opens a device on a chip-select channel at a clock frequency in Hz.
    /// </summary>
    public interface ISpiHal : IDisposable
    {
        Task<ISpiWriter> Connect(byte channel, int frequency);
    }
}
