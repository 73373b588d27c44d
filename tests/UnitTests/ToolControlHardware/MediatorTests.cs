using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stubs.LockBoard;
using ToolControlHardware;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.Communication.Sockets;
using ToolControlHardware.LockBoardPi;
using ToolControlHardware.LockBoardPi.BoardHardware;
using ToolControlHardware.LockBoardPi.EthernetSwitch;
using ToolControlHardware.LockBoardPi.Mediator;
using ToolControlHardware.LockBoardPi.PC_Communication;
using Xunit;

namespace UnitTests.ToolControlHardware
{
    // Commands sent the way the PC sends them, over 008's socket link, to a board in boot mode
    // (the mode it starts in).
    public class MediatorInBootModeTests
    {
        [Fact]
        public void CommandTheBoardDoesNotSupportAnswersNotSupported()
        {
            using var board = new Board(applicationMode: false);
            board.Send(HardwareCommands.TakeImage);
            Assert.Equal(HardwareResponseCodes.NotSupported, board.ResponseCode());
        }

        [Fact]
        public void HandlerWithoutBootSupportAnswersNonBootMode()
        {
            using var board = new Board(applicationMode: false);
            board.Send(HardwareCommands.RequestLockStatus);
            Assert.Equal(HardwareResponseCodes.NonBootMode, board.ResponseCode());
        }
    }

    public class MediatorInApplicationModeTests
    {
        [Fact]
        public void LockStatusRequestAnswersSuccessWithTheSensorState()
        {
            using var board = new Board(applicationMode: true);
            board.Send(HardwareCommands.RequestLockStatus);
            Assert.True(board.TryResponse(Board.Timeout, out var response));
            Assert.Equal(HardwareResponseCodes.Success, (HardwareResponseCodes)response[1]);
            Assert.Equal(1, response[2]); // the sensor reads unlocked
        }

        [Fact]
        public void LockCommandRunsTheMotorAndAnswersSuccessOnceTheSensorReportsLocked()
        {
            using var board = new Board(applicationMode: true);
            // The motor drive is bit 2 of output port 0 (register 2) of the 5 V expander at 0x20.
            var driveOn = new ManualResetEventSlim();
            board.I2c.Written += (address, bytes) =>
            {
                if (address == 0x20 && bytes[0] == 2 && (bytes[1] & 4) != 0) driveOn.Set();
            };

            board.Send(HardwareCommands.LockBox, 0);
            Assert.True(driveOn.Wait(Board.Timeout));

            // The sensor reports locked until the answer comes: a report that lands before the run
            // has started is taken as a change of its own, and the next one ends the run.
            byte[] response;
            var deadline = DateTime.UtcNow + Board.Timeout;
            while (!board.TryResponse(TimeSpan.FromMilliseconds(100), out response) && DateTime.UtcNow < deadline)
            {
                board.Gpio.Set(GPIO_Definition.LockSensor, true);
            }
            Assert.NotNull(response);
            Assert.Equal(HardwareResponseCodes.Success, (HardwareResponseCodes)response[1]);
        }
    }

    // 008's framing on the board's end of the link, when a header arrives in two reads.
    public class SocketLinkTests
    {
        [Fact]
        public void AHeaderSplitAcrossTwoReadsIsJoinedWithTheRest()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var received = new BlockingCollection<(HardwareCommands Command, byte[] Data)>();
            var connected = new ManualResetEventSlim();
            using var board = new SocketLink(port, isServer: true);
            board.MessageReceived += (command, data) => received.Add((command, data));
            board.ConnectionChangedEvent += (link, isConnected) => { if (isConnected) connected.Set(); };
            board.StartConnecting();

            var deadline = DateTime.UtcNow + Board.Timeout;
            TcpClient pc;
            while (true)
            {
                pc = new TcpClient { NoDelay = true };
                try
                {
                    pc.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException) when (DateTime.UtcNow < deadline)
                {
                    pc.Dispose();
                    Thread.Sleep(50);
                }
            }
            using (pc)
            {
                Assert.True(connected.Wait(Board.Timeout));
                // SetPowerState with a 2-byte payload: the header's command and first size byte,
                // then the rest of the header and the payload.
                pc.GetStream().Write(new byte[] { 0x0D, 0x00, 0x02 });
                Thread.Sleep(200);
                pc.GetStream().Write(new byte[] { 0x00, 0x00, 0x00, 0x11, 0x01 });

                Assert.True(received.TryTake(out var message, Board.Timeout));
                Assert.Equal(HardwareCommands.SetPowerState, message.Command);
                Assert.Equal(new byte[] { 0x11, 0x01 }, message.Data);
            }
        }
    }

    /// <summary>
    /// The board as LockBoardPiMediatorAUI sets it up, on the stand-in I2C bus and GPIO, with the
    /// PC end of its link.
    /// </summary>
    internal sealed class Board : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        public readonly GpioStandIn Gpio = new GpioStandIn();
        public readonly I2cBusStandIn I2c = new I2cBusStandIn();
        private readonly SocketLink mPc;
        private readonly TestMediator mMediator;
        private readonly BlockingCollection<(HardwareCommands Command, byte[] Data)> mReceived = new BlockingCollection<(HardwareCommands, byte[])>();
        private readonly BlockingCollection<bool> mConnectionChanges = new BlockingCollection<bool>();

        public Board(bool applicationMode)
        {
            // No SMBus interrupt pending (the line is active low).
            Gpio.Write(GPIO_Definition.I2C_SMB_Int_ActiveLow, true);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            mPc = new SocketLink(port, isServer: false);
            mPc.MessageReceived += (command, data) => mReceived.Add((command, data));
            mPc.ConnectionChangedEvent += (link, isConnected) => mConnectionChanges.Add(isConnected);
            mMediator = new TestMediator(Gpio, I2c, port);
            Connect();

            if (applicationMode)
            {
                // The confirmed reboot switches the board to application mode and restarts its end
                // of the link; the PC connects again.
                Send(HardwareCommands.BootLoaderExecute, (byte)RebootPowerConfirm.Reboot);
                Assert.True(mConnectionChanges.TryTake(out var isConnected, Timeout) && !isConnected);
                Connect();
            }
        }

        /// <summary>
        /// Waits until the board has opened a new end of the link (the old one is closed by then),
        /// then retries until it listens.
        /// </summary>
        private void Connect()
        {
            Assert.True(mMediator.LinksStarted.Wait(Timeout));
            var deadline = DateTime.UtcNow + Timeout;
            while (true)
            {
                mPc.StartConnecting();
                Assert.True(mConnectionChanges.TryTake(out var isConnected, Timeout));
                if (isConnected) return;
                Assert.True(DateTime.UtcNow < deadline, "the board never listened");
                Thread.Sleep(50);
            }
        }

        public void Send(HardwareCommands command, params byte[] data) => mPc.CommandSend(command, data);

        /// <summary>
        /// The next ResponseCmd payload (0, code, data); other messages from the board are skipped.
        /// </summary>
        public bool TryResponse(TimeSpan timeout, out byte[] response)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (mReceived.TryTake(out var message, Max(deadline - DateTime.UtcNow)))
            {
                if (message.Command == HardwareCommands.ResponseCmd)
                {
                    response = message.Data;
                    return true;
                }
            }
            response = null;
            return false;
        }

        public HardwareResponseCodes ResponseCode()
        {
            Assert.True(TryResponse(Timeout, out var response));
            return (HardwareResponseCodes)response[1];
        }

        private static TimeSpan Max(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : t;

        /// <summary>
        /// The PC hangs up first and the board's end sees it close, so the board does not dispose
        /// a link that is still reading.
        /// </summary>
        public void Dispose()
        {
            var boardSideClosed = new ManualResetEventSlim();
            mMediator.Link.ConnectionChangedEvent += (link, isConnected) => boardSideClosed.Set();
            mPc.Dispose();
            boardSideClosed.Wait(Timeout);
            mMediator.Dispose();
        }
    }

    /// <summary>
    /// 008's framing on a loopback socket: the board listens as HardwareInterface does, the PC
    /// connects.
    /// </summary>
    internal class SocketLink : HardwareSocketInterface
    {
        public SocketLink(int port, bool isServer)
        {
            AtSocketCreated(new HardwareSocket(isServer ? "PC" : "BOARD", "127.0.0.1", port, 65536, isServer));
        }

        public override void StartConnecting()
        {
            if (!Connected)
            {
                mHardwareSocket.StartConnecting();
            }
        }
    }

    /// <summary>
    /// Set up as LockBoardPiMediatorAUI is (switch, illumination and cameras bypassed, power kept
    /// by the OS), on the stand-ins; each start of the PC link gets a new listening link.
    /// </summary>
    internal class TestMediator : Mediator
    {
        private readonly GpioStandIn mGpio;
        private readonly I2cBusStandIn mI2c;
        private readonly int mPort;
        public readonly SemaphoreSlim LinksStarted = new SemaphoreSlim(0);
        public SocketLink Link { get; private set; }

        public TestMediator(GpioStandIn gpio, I2cBusStandIn i2c, int port)
        {
            mGpio = gpio;
            mI2c = i2c;
            mPort = port;
            DisplayLogHelper.EnableDisplayLog = false;
            Initialize();
        }

        protected override bool BypassEnetSwitch => true;
        protected override bool BypassIllumination => true;
        protected override bool BypassCameras => true;
        protected override bool ResponsibleForGpioToKillPower => false;
        protected override ushort BootloaderVersionId => FirmwareConsts.KeylessEntryPiVersion;
        protected override ICommandHandler CreateSoftwareUpdateHandler() => null;

        protected override ICommandExchanger CommunicationHardwareLayerGetter()
        {
            Link = new SocketLink(mPort, isServer: true);
            LinksStarted.Release();
            return Link;
        }

        protected override void DispatcherInvoke(bool isHighPriority, Action theAction) => theAction();
        protected override void GpioControllerInit() { }
        protected override void GpioControllerDispose() { }

        protected override void InitGpioPin(GPIO_Definition pin, bool isOutput, bool initialOutputIsHigh = false)
        {
            if (isOutput) mGpio.Write(pin, initialOutputIsHigh);
        }

        protected override void ChangeGpio(GPIO_Definition pin, bool newState) => mGpio.Write(pin, newState);
        protected override bool ReadGpioPin(GPIO_Definition pin) => mGpio.Read(pin);
        protected override void CreateInterruptHandler(GPIO_Definition pin, Action<bool> callback, bool isActiveLow) => mGpio.AddInterrupt(pin, callback, isActiveLow);
        protected override ISpiHal GetSpiProvider() => null;
        protected override II2cProvider GetI2cProvider() => mI2c;
    }
}
