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
	private static int mUserCount;

	private I2cDevice? mDevice;

	public async Task<II2cOps> Connect(int slaveAddress)
	{
		mDevice = await Task.Run(() =>
		{
			// The bus is opened and the device counted under one lock, so a Dispose on another
			// instance cannot close the bus in between.
			lock (mLockObject)
			{
				if (mController == null)
					mController = I2cBus.Create(1);
				var device = mController.CreateDevice(slaveAddress);
				mUserCount++;
				return device;
			}
		});

		return this;
	}

	public void Dispose()
	{
		bool hadDevice = mDevice != null;
		if (mDevice != null)
		{
			mDevice.Dispose();
			mDevice = null;
		}

		// The shared bus is closed only when the last instance holding a device on it is disposed.
		lock (mLockObject)
		{
			if (hadDevice)
				mUserCount--;
			if (mController != null && mUserCount <= 0)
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
