/*
 * Wraps one charger channel of an LTC1760 device. Each read or write first runs a caller-supplied
 * callback, which in PowerSystemManager switches the SMBus multiplexer, so several managers can
 * share one device object. UpdateHealth reads three status words into Health. Every flag property
 * and getter reads that snapshot rather than the live device, so values are only as fresh as the
 * last UpdateHealth. Setters decide from the snapshot whether a write is needed, then write
 * through with a read-back verification.
 */
using Common;
using System;
using ToolControlHardware.Batteries;
using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.LockBoardPi.PowerSystem
{
    public class LTC1760_Manager
    {
        readonly LTC1760 mDevice;
        readonly Action mRequestCommunication;

        /// <summary>
        /// Holds the words last read by UpdateHealth; the state properties below cast these stored
        /// values to their flag enums.
        /// </summary>
        public GenericHealth<LTC1760.Commands> Health;

        public string Label { get; }

        public LTC1760_Manager(LTC1760 device, Action requestCommunication, string label)
        {
            mDevice = device;
            mRequestCommunication = requestCommunication;
            Label = label;
            Health = new GenericHealth<LTC1760.Commands>();
        }
        /// <summary>
        /// Battery channel last written by SelectBatteryChannel. It starts at -1, so the first
        /// selection always writes.
        /// </summary>
        int mCurrentBatteryChannel = -1;

        #region Health
        public void UpdateHealth()
        {
            Health.Add(LTC1760.Commands.BatterySystemState, ReadWord(LTC1760.Commands.BatterySystemState));
            Health.Add(LTC1760.Commands.BatterySystemStateCont, ReadWord(LTC1760.Commands.BatterySystemStateCont));
            Health.Add(LTC1760.Commands.LTC, ReadWord(LTC1760.Commands.LTC));
        }

        public LTC1760.BatterySystemStateFlags BatterySystemState => (LTC1760.BatterySystemStateFlags)Health.GetValue(LTC1760.Commands.BatterySystemState).Value;

        public LTC1760.BatterySystemStateContFlags BatterySystemStateCont => (LTC1760.BatterySystemStateContFlags)Health.GetValue(LTC1760.Commands.BatterySystemStateCont).Value;

        public LTC1760.LTCFlags LTC => (LTC1760.LTCFlags)Health.GetValue(LTC1760.Commands.LTC).Value;

        public string LogInfo()
        {
            return $"{Label}: {BatterySystemState} * {BatterySystemStateCont} * {LTC}";
        }
        #endregion Health

        #region Battery Present
        /// <summary>
        /// Battery ids are 1-based; anything but 1 or 2 throws, as in the two methods below.
        /// </summary>
        public bool IsBatteryPresent(int batteryId)
        {
            switch (batteryId)
            {
                case 1:
                    return BatterySystemState.HasFlag(LTC1760.BatterySystemStateFlags.PresentBat1);
                case 2:
                    return BatterySystemState.HasFlag(LTC1760.BatterySystemStateFlags.PresentBat2);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public bool IsBatteryCharging(int batteryId)
        {
            switch (batteryId)
            {
                case 1:
                    return BatterySystemState.HasFlag(LTC1760.BatterySystemStateFlags.ChargeBat1);
                case 2:
                    return BatterySystemState.HasFlag(LTC1760.BatterySystemStateFlags.ChargeBat2);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public bool IsPoweredByBattery(int batteryId)
        {
            switch (batteryId)
            {
                case 1:
                    return BatterySystemState.HasFlag(LTC1760.BatterySystemStateFlags.PowerByBat1);
                case 2:
                    return BatterySystemState.HasFlag(LTC1760.BatterySystemStateFlags.PowerByBat2);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void SelectBatteryChannel(int batteryChannel)
        {
            // Valid battery channels are 1 and 2
            if (batteryChannel < 1 || batteryChannel > 2) throw new ArgumentOutOfRangeException("Out of range battery channel");
            if (batteryChannel != mCurrentBatteryChannel)
            {
                // Example: channel 2 gives 0x20 as the second byte. The verifier accepts when bits
                // 12–13 of the read word, (word >> 12) & 0x03, equal 2.
                byte newByteValue = (byte)(batteryChannel << 4);
                Write(
                    LTC1760.Commands.BatterySystemState,
                    new byte[] { 0x00, newByteValue },
                    ()=>( batteryChannel == ((0x03)&(ReadWord(LTC1760.Commands.BatterySystemState)>>12))));
                // Cached only after Write returns, so a write that throws leaves the old channel
                // cached and the next call writes again.
                mCurrentBatteryChannel = batteryChannel;
            }
        }

        public bool AC_Present => BatterySystemStateCont.HasFlag(LTC1760.BatterySystemStateContFlags.AC_Present);

        public bool PowerNotGood => BatterySystemStateCont.HasFlag(LTC1760.BatterySystemStateContFlags.PowerNotGood);
        #endregion Battery Present

        #region Inhibit Charging
        public bool ChargingInhibit
        {
            get
            {
                return BatterySystemStateCont.HasFlag(LTC1760.BatterySystemStateContFlags.ChargingInhibit);
            }
            set
            {
                // This compares against the snapshot, so after a write the getter still shows the
                // old value until UpdateHealth runs. Setting the same value again before that
                // writes again.
                if (ChargingInhibit != value)
                {
                    // The written word holds only the inhibit flag or nothing, so no other bit of
                    // this register is written as set.
                    int newValue = (value ? (int)LTC1760.BatterySystemStateContFlags.ChargingInhibit : 0);

                    Write(LTC1760.Commands.BatterySystemStateCont,
                        new byte[] { newValue.GetByte(0), newValue.GetByte(1) },
                        ()=>(newValue == (ReadWord(LTC1760.Commands.BatterySystemStateCont) & 0x0010))
                        );
                }
            }
        }
        #endregion Inhibit Charging

        #region Power Down
        public bool ChargerPoweredOff
        {
            get
            {
                return LTC.HasFlag(LTC1760.LTCFlags.PowerOff);
            }
            set
            {
                if (ChargerPoweredOff != value)
                {
                    // Same pattern as ChargingInhibit: the word holds only the power-off flag or
                    // zero, and the verifier checks bit 0x8000 of the read-back.
                    int newValue = (value ? (int)LTC1760.LTCFlags.PowerOff : 0);

                    Write(LTC1760.Commands.LTC,
                        new byte[] { newValue.GetByte(0), newValue.GetByte(1) },
                        () => (newValue == (ReadWord(LTC1760.Commands.LTC) & 0x8000))
                        );
                }
            }
        }
        #endregion Power Down

        #region Read and Write
        /// <summary>
        /// Raw access by command byte, used by PowerSystemManager.ChargerRead, with two retries.
        /// The enum overload below uses the device's default retry count.
        /// </summary>
        public int ReadWord(byte command)
        {
            mRequestCommunication();
            return mDevice.ReadWord(command, nRetries: 2);
        }

        int ReadWord(LTC1760.Commands command)
        {
            mRequestCommunication();
            return mDevice.ReadWord(command);
        }

        /// <summary>
        /// When isVerified is given, it is passed to the device. The verifiers in this class
        /// re-read through ReadWord, which runs the channel callback again before reading.
        /// </summary>
        void Write(LTC1760.Commands command, byte[] writeBuffer, Func<bool> isVerified = null)
        {
            mRequestCommunication();
            mDevice.Write(command, writeBuffer, isVerified);
        }
        #endregion
    }
}
