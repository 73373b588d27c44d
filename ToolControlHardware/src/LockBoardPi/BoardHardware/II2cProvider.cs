using System;
using System.Threading.Tasks;

namespace ToolControlHardware.LockBoardPi.BoardHardware
{
    /// <summary>
    /// An I2C bus that opens a device at a 7-bit address.
    /// </summary>
    public interface II2cProvider : IDisposable
    {
        Task<II2cOps> Connect(int slaveAddress);
    }
}
