using System;
using System.Threading.Tasks;


namespace ToolControlHardware.LockBoardPi.EthernetSwitch
{
    /// <summary>
    /// Microchip 5 Port Ethernet Switch
    /// https://www.microchip.com/wwwproducts/en/ksz8895
    /// </summary>
    public class KSZ8895 : IDisposable
    {
        #region Fields
        /// <summary>
        /// Timing for Reset, which blocks for about 100 + 100 + 1000 = 1200 ms in total.
        /// </summary>
        private const int POWER_DOWN_MS = 100;
        private const int RESET_WIDTH_MS = 100;
        private const int RESET_RECOVERY_MS = 1000;
        /// <summary>
        /// The SPI clock is 6,250,000 Hz.
        /// </summary>
        private const int SPI_CLK_BUS_FREQ = 6250000;

        private readonly byte mChannel;
        private ISpiHal mSpiHal;
        private ISpiWriter mDevice;
        private readonly Action<bool> mPowerDownController;
        private readonly Action<bool> mResetController;
        private bool mIsPowerOn;
        #endregion



        #region Constructor
        public KSZ8895(byte channel, Action<bool> powerDownController, Action<bool> resetController, ISpiHal spiHal)
        {
            mChannel = channel;
            mSpiHal = spiHal;
            mPowerDownController = powerDownController;
            mResetController = resetController;
        }
        #endregion



        #region Dispose
        public void Dispose()
        {
            if (mSpiHal != null)
            {
                mSpiHal.Dispose();
                mSpiHal = null;
            }
        }
        #endregion



        #region Methods
        public async Task Connect()
        {
            // Every connection is followed by a full power-down and reset cycle.
            mDevice = await mSpiHal.Connect(mChannel, KSZ8895.SPI_CLK_BUS_FREQ);
            Reset();
        }

        /// <summary>
        /// Order matters: power-down and reset are asserted together, power returns while reset is
        /// still held, and reset is released only after RESET_WIDTH_MS with power on.
        /// </summary>
        public void Reset()
        {
            IsPowerOn = false;
            mResetController(true);
            Task.Delay(KSZ8895.POWER_DOWN_MS).Wait();
            IsPowerOn = true;
            Task.Delay(KSZ8895.RESET_WIDTH_MS).Wait();
            mResetController(false);
            Task.Delay(KSZ8895.RESET_RECOVERY_MS).Wait();
        }


        /// <summary>
        /// The controller receives the inverse value (true asserts power-down). Every set drives
        /// the output, even if the value is unchanged.
        /// </summary>
        public bool IsPowerOn
        {
            get => mIsPowerOn;
            set
            {
                mIsPowerOn = value;
                mPowerDownController(!mIsPowerOn);
            }
        }
        #endregion

        /// <summary>
        /// Starts the Ethernet switch and applies the errata workaround.
        /// </summary>
        public void StartSwitch()
        {
            // Ethernet switch has a quirk that must be checked/enabled for it to work.
            Write(Registers.ChipId1_StartSwitch, (byte)ChipId0_StartSwitchFlags.StartSwitch);
            // Runs after the start-switch bit has been written.
            ErrataWorkAround();
        }

        private void ErrataWorkAround()
        {
            // data[i] goes to reg[i], so both arrays must keep the same length (17) and order.
            // Some registers appear more than once and are written in array order.
            byte[] data = {0b1, 0b0, 0b0, 0b1, 0b0, 0b1, 0b0, 0b1000,
                 0b1000, 0b1000, 0b1000, 0b1000, 0b0, 0b0, 0b0, 0b0, 0b0};
            byte[] reg = {0x47, 0x27, 0x37, 0x47, 0x27, 0x37, 0x79, 0x1D,
                 0x2D, 0x3D, 0x4D, 0x5D, 0x1D, 0x2D, 0x3D, 0x4D, 0x5D};
            // Addresses derived from Table 3.17 in KSZ8895MQ datasheet where 
            // addr = 0x01* + (4th bit of channel * 16) + reg where channel = 1,0,2...
            //                                                      reg = 7, 7, 7, 29, 45, 61, 77, 93
            for (int i = 0; i < data.Length; i++)
            {
                // Register bytes are cast to Registers even when they match no named member.
                Write((Registers)reg[i], data[i]);
            }
        }

        private void Write(Registers register, byte data)
        {
            // Each write is a three-byte SPI frame: command, register, value.
            mDevice.Write((byte)Commands.Write, (byte)register, data);
        }

        /// <summary>
        /// The Ethernet Switch is not loaded on some boards due to chip shortages.
        /// Attempting to do any reads on the chip will crash the USB interface.
        /// </summary>
        public byte Read(Registers register)
        {
            // Always throws, so nothing may depend on reading back switch registers.
            throw new NotSupportedException("Enet Switch read not supported due to switches not being populated on some boards due to shortages.");
        }

        /// <summary>
        /// The Ethernet Switch is not loaded on some boards due to chip shortages.
        /// Attempting to do any reads on the chip will crash the USB interface.
        /// </summary>
        public Port_Status1Flags GetPortStatus1(int port)
        {
            throw new NotSupportedException("Enet Switch read not supported due to switches not being populated on some boards due to shortages.");
        }



        #region Constants
        private enum Commands : int
        {
            Write = 0x02,
            Read = 0x03
        }

        [Flags]
        private enum ChipId0_StartSwitchFlags : int
        {
            StartSwitch = 0b0000_0001
        }

        [Flags]
        public enum Port_Status1Flags : int
        {
            MDI = 0x80,
            AN_Done = 0x40,
            LinkGood = 0x20,
            FlowControlCapable = 0x10,
            FullDuplex100BTCapable = 0x08,
            HalfDuplex100BTCapable = 0x04,
            FullDuplex10BTCapable = 0x02,
            HalfDuplex10BTCapable = 0x01
        }

        /// <summary>
        /// Register numbers are decimal addresses.
        /// </summary>
        public enum Registers : int
        {
            ChipId0 = 0,
            ChipId1_StartSwitch = 1,
            Port1Status0 = 25,
            Port1Status1 = 30,
            Port2Status0 = 41,
            Port2Status1 = 46,
            Port3Status0 = 57,
            Port3Status1 = 62,
            Port4Status0 = 73,
            Port4Status1 = 78,
            Port5Status0 = 89,
            Port5Status1 = 94
        }
        #endregion
    }
}
