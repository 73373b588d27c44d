// Stand-in for the lock board's I2C bus, used by the tests: no device answers, so every read
// gives zeros; every write is handed to Written with the device address.
using System;
using System.Threading.Tasks;
using ToolControlHardware.LockBoardPi.BoardHardware;

namespace Stubs.LockBoard
{
    public class I2cBusStandIn : II2cProvider
    {
        public event Action<int, byte[]> Written;

        public Task<II2cOps> Connect(int slaveAddress)
        {
            return Task.FromResult<II2cOps>(new Device(this, slaveAddress));
        }

        public void Dispose()
        {
        }

        private class Device : II2cOps
        {
            private readonly I2cBusStandIn mBus;
            private readonly int mAddress;

            public Device(I2cBusStandIn bus, int address)
            {
                mBus = bus;
                mAddress = address;
            }

            public void Write(byte[] buffer) => mBus.Written?.Invoke(mAddress, buffer);

            public void Read(byte[] buffer) => Array.Clear(buffer, 0, buffer.Length);

            public void WriteRead(byte command, byte[] buffer) => Array.Clear(buffer, 0, buffer.Length);
        }
    }
}
