using System;
using System.Device.I2c;
using System.Threading.Tasks;
using ToolControlHardware.LockBoardPi.BoardHardware;

namespace KeylessEntry.Hardware.LockBoardPi;

internal class I2cProviderLinux : II2cProvider, II2cOps
{
	/// <summary>
	/// The bus is static and shared by every instance, so all providers use one handle for bus 1.
	/// </summary>
	private static readonly object mLockObject = new object();
	private static I2cBus? mController;

	private I2cDevice? mDevice;

	public async Task<II2cOps> Connect(int slaveAddress)
	{
		mDevice = await Task.Run(() =>
		{
			// Double-checked creation: the second check under the lock stops two threads from each
			// opening the bus.
			if (mController == null)
			{
				lock (mLockObject)
				{
					if (mController == null)
						mController = I2cBus.Create(1);
				}
			}

			return mController.CreateDevice(slaveAddress);
		});

		return this;
	}

	public void Dispose()
	{
		if (mDevice != null)
		{
			mDevice.Dispose();
			mDevice = null;
		}

		// Disposing any one instance closes the shared bus, and devices other instances created on
		// it are left with a closed bus.
		lock (mLockObject)
		{
			if (mController != null)
			{
				mController.Dispose();
				mController = null;
			}
		}
	}

	public void Write(byte[] buffer)
	{
		// Reads and writes do nothing before Connect or after Dispose.
		mDevice?.Write(buffer);
	}

	public void Read(byte[] buffer)
	{
		mDevice?.Read(buffer);
	}

	public void WriteRead(byte command, byte[] buffer)
	{
		mDevice?.WriteRead(new[] { command }, buffer);
	}
}
