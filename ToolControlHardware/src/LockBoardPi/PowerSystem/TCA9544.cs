/*
 * Drives a four-channel I2C multiplexer. Switch turns channel 0–3 into its control byte, writes it
 * and, unless told not to, reads it back, caching the channel so a repeat call costs nothing. A
 * failed switch sets the cache to -1 so the next call writes. Reset reasserts the cached channel
 * after the base reset.
 */
using Common;
using System;
using ToolControlHardware.LockBoardPi.BoardHardware;
using ToolControlHardware.LockBoardPi.PowerSystem;

namespace ToolControlHardware.LockBoardPi.PowerSystem
{
    public class TCA9544 : AbstractI2cDeviceManager
    {
        /// <summary>
        /// The read-back compares only the low three bits of the register with the command byte.
        /// </summary>
        const byte COMMAND_MASK = 0x07;

        enum Commands : int
        {
            Channel0 = 0x04,
            Channel1 = 0x05,
            Channel2 = 0x06,
            Channel3 = 0x07
        }

        /// <summary>
        /// Millisecond durations used by the base class for its reset.
        /// </summary>
        protected override int ResetDuration_MS { get; } = 10;
        protected override int ResetRecoveryDuration_MS { get; } = 10;

        /// <summary>
        /// Starts at 0, so a Switch(0) before any write returns without writing unless force is
        /// set.
        /// </summary>
        int mCurrentChannel = 0;

        public TCA9544(byte address, Action<bool> resetPinAction, II2cProvider i2cHal) :
            base(
                address,
                i2cHal,
                ()=>resetPinAction(false),
                ()=>resetPinAction(true))
        {
        }

        public void Switch(int channel, bool retry = true, bool force = false, bool verify = true)
        {
            // force bypasses the cache; Reset uses it to rewrite the same channel.
            if (!force && (channel == mCurrentChannel)) return;

            Commands command;
            switch (channel)
            {
                case 0:
                    command = Commands.Channel0;
                    break;
                case 1:
                    command = Commands.Channel1;
                    break;
                case 2:
                    command = Commands.Channel2;
                    break;
                case 3:
                    command = Commands.Channel3;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Invalid channel");
            }

            // Cached before the write, so the catch below can invalidate it.
            mCurrentChannel = channel;
            try
            {
                if (verify)
                {
                    if (retry)
                    {
                        // The write and the read-back use their default retries here. The no-retry
                        // branch passes 0 to all three calls.
                        InvokeWithVerification(() => DeviceWriteWithRetry((byte)command), () => ((ReadByte() & COMMAND_MASK) == (byte)command));
                    }
                    else
                    {
                        InvokeWithVerification(() => DeviceWriteWithRetry((byte)command, 0), () => ((ReadByte(0) & COMMAND_MASK) == (byte)command), 0);
                    }
                }
                else
                {
                    if (retry)
                    {
                        DeviceWriteWithRetry((byte)command);
                    }
                    else
                    {
                        DeviceWriteWithRetry((byte)command, 0);
                    }
                }
            }
            catch
            {
                // -1 matches no channel, so the next Switch writes even for the same channel, and
                // Reset skips reasserting.
                mCurrentChannel = -1;
                throw;
            }
        }
        public override void Reset()
        {
            base.Reset();
            // A reset clears the device's channel, so the cached one is rewritten with force; if
            // the cache is -1 no channel is known, and the next Switch writes one.
            if (mCurrentChannel >= 0) Switch(mCurrentChannel, retry: false, force: true);
        }
    }
}
