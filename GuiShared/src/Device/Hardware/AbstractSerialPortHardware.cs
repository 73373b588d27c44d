/*
 * Reads and writes a device over a serial port, buffering received bytes in a circular buffer that
 * subclasses scan for packets. The constructor stores an init delegate and opens the port at once;
 * CommandSend can reuse the delegate to reopen a closed port when reconnection is enabled. Each
 * DataReceived event copies the available bytes into mReadBuffer, wrapping at the end, updates
 * mPutIndex and mBufferedBytes, and calls SearchCircularBufferForValidPackets. Subclasses turn
 * packets found there into MessageReceived events through BroadCastReceivedPacket.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Common;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware
{
    public abstract class AbstractSerialPortHardware<TCmd> :
        Interfaces.IHwCommInterface<TCmd>
    {
        public void Dispose()
        {
            DisposeSerialPort();
        }

        void DisposeSerialPort()
        {
            if (mSerialPort != null)
            {
                mSerialPort.DataReceived -= OnDataReceived;
                mSerialPort.Close();
                mSerialPort = null;
            }
        }

        SerialPort mSerialPort;

        public event Action<TCmd, byte[]> MessageReceived;

        public event Action<ICommandExchanger, bool> ConnectionChangedEvent;

        protected const int CIRCULAR_BUFFER_SIZE = 512; /* Must be Power of two */
        /// <summary>
        /// With a size of 512 the mask is 511, so index &amp; mask equals index modulo 512; for
        /// example (500 + 20) &amp; 511 is 8.
        /// </summary>
        protected const int CBUFF_INDEX_MASK = (CIRCULAR_BUFFER_SIZE - 1);

        protected readonly byte[] mReadBuffer = new byte[CIRCULAR_BUFFER_SIZE];
        /// <summary>
        /// Count of unread bytes, capped at the buffer size; mPutIndex is where the next received
        /// byte is written and mGetIndex is left to subclasses.
        /// </summary>
        protected int mBufferedBytes = 0;
        protected int mPutIndex = 0;
        protected int mGetIndex = 0;

        protected string mHardwareName;
        readonly bool mReconnectIfNotOpen;

        protected AbstractSerialPortHardware(int baudRate, string portName, string hardwareName, ConditionLocations initLocation, bool reconnectIfNotOpen = false)
        {
            mHardwareName = hardwareName;
            mReconnectIfNotOpen = reconnectIfNotOpen;
            // The delegate keeps the baud rate and port name so a reconnect can rebuild the port
            // with the same settings and a different condition location.
            mSerialPortInit = (cl) => SerialPortInit(baudRate, portName, cl);
            mSerialPortInit(initLocation);
        }

        protected bool IsOpen => mSerialPort?.IsOpen ?? false;

        readonly object mReinitLock = new object();

        public virtual void CommandSend(TCmd command, byte[] data)
        {
            try
            {
                lock (mReinitLock)
                {
                    // Only when the option is set and the port is closed is the old port released
                    // and a new one opened; the lock keeps two senders from reopening it at the
                    // same time.
                    if (mReconnectIfNotOpen && !IsOpen)
                    {
                        DisposeSerialPort();
                        mSerialPortInit(ConditionLocations.RECONNECT_SERIAL_PORT);
                    }
                }

                // Any failure here, including a failed reopen, is logged and not passed to the
                // caller.
                mSerialPort.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                Common.Log.Write(e);
            }
        }

        readonly Action<ConditionLocations> mSerialPortInit;
        /// <summary>
        /// Opens a fresh 8N1 port that raises DataReceived for every single received byte.
        /// </summary>
        void SerialPortInit(int baudRate, string portName, ConditionLocations initLocation)
        {
            //Sets up serial port
            mSerialPort = new SerialPort
            {
                ReceivedBytesThreshold = 1,
                StopBits = StopBits.One,
                Parity = Parity.None,
                BaudRate = baudRate,
                DataBits = 8,
                PortName = portName,
            };

            //if somehow the serial port was already opened, wait for it to dispose and then create a new instance
            if (mSerialPort.IsOpen)
            {
                Common.Log.Write(mHardwareName + ": Serial port already open, closing and waiting for dispose");
                mSerialPort.Close();
                // Four sleeps of 250 ms allow about one second for the port to close before giving
                // up.
                var sleeps = 4;
                while (mSerialPort.IsOpen && sleeps > 0)
                {
                    Thread.Sleep(250);
                    sleeps--;
                }

                if (mSerialPort.IsOpen)
                {
                    Common.Log.Write(mHardwareName + ": Serial port still open after sleeping, giving up");
                    throw new ToolControlSystem.ToolControlException(new ConditionInfo(ConditionCodes.INVALID_PARAMETERS, initLocation, $"port exists but already open"));
                }

                Common.Log.Write(mHardwareName + ": Successfully closed already open serial port");
            }

            // The handler is attached before Open so no data arriving right after opening is
            // missed.
            mSerialPort.DataReceived += OnDataReceived;
            mSerialPort.Open();
        }

        void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var bytesToRead = mSerialPort.BytesToRead;
                // At most one buffer's worth is taken per event; the rest stays in the driver.
                if (bytesToRead > CIRCULAR_BUFFER_SIZE)
                {
                    /* More bytes than can be buffered in the read buffer. Only read as many
                        * bytes as fit in the read buffer. Must throw away some older buffered
                        * bytes because we have overflowed. Normally should never happen. */
                    bytesToRead = CIRCULAR_BUFFER_SIZE;
                }

                mBufferedBytes += bytesToRead;
                if (mBufferedBytes > CIRCULAR_BUFFER_SIZE)
                {
                    // When the count exceeds the buffer, the oldest unread bytes count as
                    // overwritten.
                    mBufferedBytes = CIRCULAR_BUFFER_SIZE;
                }

                // Handles a read that would run past the end: with mPutIndex 500 and 20 bytes, 12
                // are read into positions 500 to 511, bytesToRead becomes 8 and mPutIndex wraps to
                // 0.
                while (mPutIndex + bytesToRead > CIRCULAR_BUFFER_SIZE)
                {
                    /* Read up to end of read buffer */
                    var tailBytesRead = 0;
                    try
                    {
                        tailBytesRead = mSerialPort.Read(mReadBuffer, mPutIndex, CIRCULAR_BUFFER_SIZE - mPutIndex);
                    }
                    catch (Exception ex)
                    {
                        Common.Log.Write(Common.Log.Type.IMPORTANT, $"Failed trying to read {mHardwareName} serial port to end of read buffer: {ex}");
                    }

                    // After a short read the rest is left for the next read, and is not counted.
                    bytesToRead -= CIRCULAR_BUFFER_SIZE - mPutIndex;
                    if (tailBytesRead < CIRCULAR_BUFFER_SIZE - mPutIndex)
                    {
                        // Worked case: mPutIndex 500, 20 bytes expected, 0 buffered before, only 5
                        // tail bytes read; bytesToRead becomes 8 and mBufferedBytes becomes max(0,
                        // 20 - 8 - 7) = 5.
                        mBufferedBytes = Math.Max(0, mBufferedBytes - bytesToRead - (CIRCULAR_BUFFER_SIZE - mPutIndex - tailBytesRead));
                        bytesToRead = 0;
                    }
                    mPutIndex = (mPutIndex + tailBytesRead) & CBUFF_INDEX_MASK;
                }

                /* Read the rest of the bytes at the front of the buffer */
                var bytesRead = 0;
                try
                {
                    // Reads the remaining bytes at mPutIndex, which after a wrap is the front of
                    // the buffer; with bytesToRead 0 this reads nothing.
                    bytesRead = mSerialPort.Read(mReadBuffer, mPutIndex, bytesToRead);
                }
                catch (Exception ex)
                {
                    Common.Log.Write(Common.Log.Type.IMPORTANT,
                        $"{mHardwareName}: Failed trying to read serial buffer: size {bytesToRead} putIndex {mPutIndex} : {ex}");
                }

                // Only the bytes actually read are counted as buffered.
                mBufferedBytes = Math.Max(0, mBufferedBytes - (bytesToRead - bytesRead));

                // Advances by the bytes actually read, wrapping with the mask.
                mPutIndex = (mPutIndex + bytesRead) & CBUFF_INDEX_MASK;

                // Runs after every receive, even one that read nothing, so the subclass always
                // sees the current buffer.
                SearchCircularBufferForValidPackets();
            }
            catch (Exception ex)
            {
                Common.Log.Write(ex);
            }
        }

        protected abstract void SearchCircularBufferForValidPackets();

        /// <summary>
        /// Subclasses call this for each valid packet they find, and it raises MessageReceived with
        /// the packet's command and payload.
        /// </summary>
        protected void BroadCastReceivedPacket(TCmd command, byte[] payload)
        {
            MessageReceived?.Invoke(command, payload);
        }
    }
}
