using System;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ToolControlHardware.LockBoardPi.BoardHardware
{
    /// <summary>
    /// Abstract class to support communication with an I2C device.
    /// </summary>
    public abstract class AbstractI2cDeviceManager : IDisposable
    {
        #region Fields/Constructor
        /// <summary>
        /// Fixed for the lifetime of the instance; every Connect opens the device at this address.
        /// </summary>
        private readonly byte mAddress;
        private II2cProvider mI2cHal;
        private II2cOps mDevice;
        private readonly Action mResetEngage;
        private readonly Action mResetRelease;

        /// <summary>
        /// Used only by Reset, and only when both reset delegates were supplied; with the defaults,
        /// a reset blocks the caller for about 10 + 10 = 20 ms.
        /// </summary>
        protected virtual int ResetDuration_MS { get; } = 10; // milliseconds
        protected virtual int ResetRecoveryDuration_MS { get; } = 10; // milliseconds

        /// <param name="address">The Device Address</param>
        /// <param name="i2cHal">An Object that can provide basic I2C operations</param>
        /// <param name="resetEngage">
        /// A delegate that drives the reset signal to its "engaged" state -or-
        /// null if no reset control is needed.
        /// </param>
        /// <param name="resetRelease">
        /// A delegate that drives the reset signal to its "released" state -or-
        /// null if no reset control is needed.
        /// </param>
        /// <remarks>
        /// The reset parameters include consideration for active high vs. active low reset signals.
        /// For example, if the hardware uses an inverter between the GPIO and the Reset Input of the
        /// device, the Reset would normally be defined <i>Active Low</i>.  In that case, `resetEngage`
        /// would be a delegate that drives low -and- `resetRelease` would be a delegate that drives
        /// high.
        /// </remarks>
        protected AbstractI2cDeviceManager(byte address, II2cProvider i2cHal, Action resetEngage = null, Action resetRelease = null)
        {
            this.mI2cHal = i2cHal;
            this.mAddress = address;
            this.mResetEngage = resetEngage;
            this.mResetRelease = resetRelease;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// After this call the provider is released and set to null, so Connect and all reads and
        /// writes can no longer be used on this instance.
        /// </summary>
        public void Dispose()
        {
            this.mDevice = null;
            this.mI2cHal.Dispose();
            this.mI2cHal = null;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Connects to the device at the configured address.  After the connection is established, the device is reset.
        /// </summary>
        public virtual async Task Connect()
        {
            // The reset runs only after the connection exists, so every Connect leaves the device
            // in its post-reset state.
            this.mDevice = await this.mI2cHal.Connect(this.mAddress);
            this.Reset();
        }

        /// <summary>
        /// The Reset mechanism, if the <c>resetEngage</c> and <c>resetRelease</c> actions are specified.
        /// </summary>
        public virtual void Reset()
        {
            HardwareHelper.Reset(this.mResetEngage, this.mResetRelease, this.ResetDuration_MS, this.ResetRecoveryDuration_MS);
        }

        #region Helper Methods
        /// <summary>
        /// Convenience Overload for DeviceWriteWithRetry(byte, byte) when no data byte is written with the specified command.
        /// </summary>
        /// <param name="command">The command to write to the device.</param>
        /// <param name="nRetries">The number of times to retry the operation after the initial attempt fails.</param>
        protected void DeviceWriteWithRetry(byte command, int nRetries = 2)
        {
            // An empty buffer means the frame sent is just the command byte.
            this.DeviceWriteWithRetry(command, new byte[0], nRetries);
        }

        /// <summary>
        /// Convenience Overload for DeviceWriteWithRetry(byte, byte[]) when a single data byte is supplied.
        /// </summary>
        /// <param name="command">The command to write to the device.</param>
        /// <param name="data">The single byte that immediately follows the command byte.</param>
        /// <param name="nRetries">The number of times to retry the operation after the initial attempt fails.</param>
        protected void DeviceWriteWithRetry(byte command, byte data, int nRetries = 2)
        {
            this.DeviceWriteWithRetry(command, new[] { data }, nRetries);
        }

        /// <summary>
        /// Performs a device write consisting of a single byte command and the supplied data bytes.  If an exception
        /// is thrown during the write operation, a retry will be attempted until the value of #nRetries
        /// is exhausted.
        /// </summary>
        /// <remarks>
        /// Specific devices may use "Sub-Address" in the command byte so many distinct operations can be performed with the same
        /// device address.
        /// </remarks>
        /// <param name="command">The command byte to write</param>
        /// <param name="writeBuffer">The data bytes to write</param>
        /// <param name="nRetries">The number of times to retry the operation after the initial attempt fails</param>
        /// <exception>
        /// <c>Exception</c> - Thrown when an exception occurs that cannot be handled by a retry operation, or when
        /// the retry attempts are exhausted.
        /// </exception>
        protected void DeviceWriteWithRetry(byte command, byte[] writeBuffer, int nRetries = 2)
        {
            this.InvokeWithRetry(() =>
            {
                // The frame is rebuilt on every attempt, so retries send the same bytes; for
                // example, command 0x10 with data {0xAA, 0xBB} sends {0x10, 0xAA, 0xBB}.
                var buffList = writeBuffer.ToList();
                buffList.Insert(0, command);
                this.mDevice.Write(buffList.ToArray());
            }, nRetries);
        }

        /// <exception>
        /// <c>Exception</c> - Thrown when an exception occurs that cannot be handled by a retry operation, or when
        /// the retry attempts are exhausted.
        /// </exception>
        private void DeviceReadWithRetry(byte command, byte[] readBuffer, int nRetries = 2)
        {
            this.InvokeWithRetry(() =>
            {
                // A fast read will deadlock due to device implementation. Write and Read required between each read.
                this.mDevice.WriteRead(command, readBuffer);
            }, nRetries);
        }

        /// <exception>
        /// <c>Exception</c> - Thrown when an exception occurs that cannot be handled by a retry operation, or when
        /// the retry attempts are exhausted.
        /// </exception>
        private void DeviceReadWithRetry(byte[] readBuffer, int nRetries = 2)
        {
            this.InvokeWithRetry(() =>
            {
                // A fast read will deadlock due to device implementation. Write and Read required between each read.
                this.mDevice.Read(readBuffer);
            }, nRetries);
        }

        /// <summary>
        /// Makes nRetries + 1 attempts in total, so the default of 2 means 3 tries; a negative
        /// value makes no attempt and throws at once. Only COM and IO-type failures are retried;
        /// any other exception is logged and rethrown on the first occurrence.
        /// </summary>
        private void InvokeWithRetry(Action theAction, int nRetries = 2)
        {
            while (nRetries >= 0)
            {
                // The lock object is static, so transfers from every device manager instance in
                // the process are serialized, not just those on this device.
                lock (mLockObject)
                {
                    try
                    {
                        theAction();
                        return;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        // try to recover by ignoring
                        nRetries--;
                        // The continue still runs the finally block, so each failed attempt is
                        // followed by the 2 ms wait before the next try.
                        continue;
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        // try to recover by ignoring
                        nRetries--;
                        continue;
                    }
                    catch (System.IO.IOException)
                    {
                        // try to recover by ignoring
                        nRetries--;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        DisplayLogHelper.Add("I2C", ex.ToString(), "-");
                        throw;
                    }
                    finally
                    {
                        // simple busy work waiting to allow some setup time
                        // so that IO for same command can be successful.
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        // Runs while the static lock is still held, after every attempt including
                        // successful and rethrown ones, so the next transfer on any instance
                        // starts at least 2 ms later. It spins instead of sleeping, keeping the
                        // thread busy for that time.
                        while (sw.ElapsedMilliseconds < 2) { }
                    }
                }
            }

            // Reached only when every attempt failed with one of the retried exception types.
            throw new Exception("Retry attempts exhausted");
        }
        private static readonly object mLockObject = new object();
        #endregion

        #region Read Values

        /// <summary>
        /// Reads a 2 byte register from the device.
        /// </summary>
        /// <param name="command">The Command to send to the device in order to receive the desired register.</param>
        /// <exception cref="Exception">
        /// Thrown when an exception occurs that cannot be handled by a retry.
        /// </exception>
        public int ReadWord(byte command, int nRetries = 2)
        {
            var readBuff = new byte[2];
            this.DeviceReadWithRetry(command, readBuff, nRetries);
            // Little-endian: byte 0 is the low byte. For example, {0x34, 0x12} gives 0x1234 =
            // 4660, so the result is always in 0–65535.
            return readBuff[1] * 256 + readBuff[0];
        }
        #endregion

        /// <summary>
        /// Sends the command and reads one byte in a single WriteRead, matching the write-then-read
        /// rule noted in DeviceReadWithRetry.
        /// </summary>
        protected byte ReadByte(byte command, int nRetries = 2)
        {
            var readBuff = new byte[1];
            this.DeviceReadWithRetry(command, readBuff, nRetries);
            return readBuff[0];
        }

        /// <summary>
        /// Reads one byte without sending a command byte first.
        /// </summary>
        protected byte ReadByte(int nRetries = 2)
        {
            var readBuff = new byte[1];
            this.DeviceReadWithRetry(readBuff, nRetries);
            return readBuff[0];
        }

        /// <summary>
        /// Writes to a device until a verification delegate (if specified), returns true.  This Method
        /// is useful when a device write is followed by a read back from the device and it is important
        /// to check the read result to be certain the first device write succeeded.
        /// </summary>
        /// <param name="theAction">The write action</param>
        /// <param name="isVerified">The verification routine checking that the write was successful</param>
        /// <param name="nRetries">The number of times to retry the operation</param>
        protected void InvokeWithVerification(Action theAction, Func<bool> isVerified, int nRetries = 2)
        {
            // Makes nRetries + 1 attempts. theAction is not wrapped in InvokeWithRetry here, so an
            // exception it throws escapes on the first attempt. A null isVerified returns after a
            // single action.
            while (nRetries >= 0)
            {
                theAction();

                if (isVerified == null || isVerified())
                {
                    return;
                }

                nRetries--;
            }

            throw new Exception("Verification attempts exhausted");
        }
        #endregion
    }
}
