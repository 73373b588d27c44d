using System;
using Common;
using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.Communication.Sockets
{
    /// <summary>
    /// Turns the raw byte stream into messages: a 2-byte command, a 4-byte payload length (both
    /// little-endian), then the payload.
    /// </summary>
    public abstract class HardwareSocketInterface : ICommandExchanger, IDisposable
    {
        protected HardwareSocket mHardwareSocket = null;

        /// <summary>
        /// Not null only while a payload is split across reads; holds the header and the bytes
        /// received so far.
        /// </summary>
        private CurrentDataSet mCurrentDataSet = null;

        /// <summary>
        /// Not null only while a header is split across reads; holds the header bytes received so far.
        /// </summary>
        private byte[] mPartialHeader = null;

        public abstract void StartConnecting();

        public bool Connected
        {
            get
            {
                return mHardwareSocket?.Connected ?? false;
            }
        }

        public event Action<HardwareCommands, byte[]> MessageReceived;
        public event Action<ICommandExchanger, bool> ConnectionChangedEvent;

        /// <summary>
        /// Subclasses must call this once they have built the socket, or no events are forwarded.
        /// </summary>
        protected void AtSocketCreated(HardwareSocket socket)
        {
            mHardwareSocket = socket;

            mHardwareSocket.ConnectionChangedEvent += OnHardwareSocketConnectionChanged;
            mHardwareSocket.DataReceived += OnSocketDataReceived;
        }

        public void Dispose()
        {
            // Throws if called before AtSocketCreated or a second time, because mHardwareSocket is
            // null then.
            mHardwareSocket.ConnectionChangedEvent -= OnHardwareSocketConnectionChanged;
            mHardwareSocket.DataReceived -= OnSocketDataReceived;
            mHardwareSocket.Dispose();
            mHardwareSocket = null;
        }

        private void OnHardwareSocketConnectionChanged(bool connected)
        {
            ConnectionChangedEvent?.Invoke(this, connected);
        }

        public void CommandSend(HardwareCommands command, byte[] data)
        {
            byte[] buffer = EE_CommandWrapper.CreateEECommand(command, data);
            mHardwareSocket.Send(buffer);
        }

        class CurrentDataSet
        {
            public CurrentDataSet(HardwareCommands command, int commandPayloadSize)
            {
                Command = command;
                PayloadSize = commandPayloadSize;
                Payload = new byte[PayloadSize];
                PayloadBytesRead = 0;
            }

            public HardwareCommands Command;
            public int PayloadSize;
            public int PayloadBytesRead;
            public byte[] Payload;

            public string LogInfo() => $"{nameof(Command)}: {Command}; {nameof(PayloadSize)}: {PayloadSize}; {nameof(PayloadBytesRead)}: {PayloadBytesRead}; {nameof(Payload)}:\n{Payload?.ToHexString()}";
        }

        CurrentDataSet mLastSuccessfulDataSet = null;

        private void OnSocketDataReceived(byte[] data)
        {
            int bytesRead = 0;

            if (mPartialHeader != null)
            {
                byte[] joined = new byte[mPartialHeader.Length + data.Length];
                Array.Copy(mPartialHeader, 0, joined, 0, mPartialHeader.Length);
                Array.Copy(data, 0, joined, mPartialHeader.Length, data.Length);
                data = joined;
                mPartialHeader = null;
            }

            try
            {
                while (bytesRead < data.Length)
                {

                    if (mCurrentDataSet != null) //in the middle of a data payload (according to the header we read)
                    {
                        //determine how much the payload is short (we're looping until current data set is null)
                        int payloadBytesShort = mCurrentDataSet.PayloadSize - mCurrentDataSet.PayloadBytesRead;

                        //see if we're short
                        if (payloadBytesShort > (data.Length - bytesRead))
                        {
                            //we're short so we need to load the entire payload, and keep going
                            Array.Copy(data, bytesRead, mCurrentDataSet.Payload, mCurrentDataSet.PayloadBytesRead, data.Length - bytesRead);
                            mCurrentDataSet.PayloadBytesRead += data.Length - bytesRead;
                            bytesRead += data.Length - bytesRead;
                        }
                        else //we have enough data, so copy the payload into our MessageReceived event
                        {
                            //fill in the current data set and send it
                            Array.Copy(data, bytesRead, mCurrentDataSet.Payload, mCurrentDataSet.PayloadBytesRead, payloadBytesShort);
                            mCurrentDataSet.PayloadBytesRead += payloadBytesShort;
                            bytesRead += payloadBytesShort;

                            //notify and store
                            MessageReceived?.Invoke(mCurrentDataSet.Command, mCurrentDataSet.Payload);
                            mLastSuccessfulDataSet = mCurrentDataSet;

                            //reset current data
                            mCurrentDataSet = null;
                        }
                    }
                    else //we don't have any data yet
                    {
                        //make sure we have enough for header data
                        if ((data.Length - bytesRead) < 6) // command (2) + payload size (4)
                        {
                            Common.Log.Write(Common.Log.Type.ErrorAlert, string.Format("id {0} Not enough data to parse command: data.Length: {1}, bytesRead: {2}", mHardwareSocket?.mIdentifier, data.Length, bytesRead));
                            Common.Log.Write(string.Format("id {0} mLastSuccessfulDataSet: {1}\n{2}: {3}; data.Length: {4}; data: {5}", mHardwareSocket?.mIdentifier, mLastSuccessfulDataSet?.LogInfo(), nameof(bytesRead), bytesRead, data?.Length, data?.ToHexString()));
                            mPartialHeader = new byte[data.Length - bytesRead];
                            Array.Copy(data, bytesRead, mPartialHeader, 0, mPartialHeader.Length);
                            bytesRead = data.Length;
                            //we need at least the header to be able to parse further.
                            break;
                        }
                        //get command
                        int command = (data[bytesRead++] << 0) | (data[bytesRead++] << 8);
                        // Little-endian: bytes 10 00 00 00 give 16; a set top bit makes the value
                        // negative, which is rejected below.
                        int payloadSize =   (data[bytesRead++] << 0) |
                                            (data[bytesRead++] << 8) |
                                            (data[bytesRead++] << 16) |
                                            (data[bytesRead++] << 24);

                        // special cases: if our command is unknown or our payload size is negative we have a problem
                        if (!Enum.IsDefined(typeof(HardwareCommands), command) || payloadSize < 0)
                        {
                            //log about it and get out of this loop
                            Common.Log.Write(Common.Log.Type.ErrorAlert, string.Format("id {0} Invalid command/payload {1:X4}/{2}: {3}: {4}; data.Length: {5};\ndata: {6}", mHardwareSocket?.mIdentifier, command, payloadSize, nameof(bytesRead), bytesRead, data?.Length, data?.ToHexString()));
                            Common.Log.Write(string.Format("id {0} mLastSuccessfulDataSet: {1}\n{2}: {3}; data.Length: {4}; data: {5}", mHardwareSocket?.mIdentifier, mLastSuccessfulDataSet?.LogInfo(), nameof(bytesRead), bytesRead, data?.Length, data?.ToHexString()));
                            // Returning drops the rest of this chunk; the stream resumes at
                            // whatever the next read begins with.
                            return;
                        }

                        //huge payloads are allowed for command 65534
                        if (command == 65534)
                        {
                            // Caps the Payload allocation at about 6 MB for this command and about
                            // 1 MB for all others.
                            if (payloadSize > 6000000)
                            {
                                Common.Log.Write(Common.Log.Type.ErrorAlert, string.Format("id {0} Unexpected payload size for command {1} of {2}: {3}: {4}; data.Length: {5};\ndata: {6}", mHardwareSocket?.mIdentifier, command, payloadSize, nameof(bytesRead), bytesRead, data?.Length, data?.ToHexString()));
                                return;
                            }
                        }
                        //all other commands can be up to a meg
                        else if (payloadSize > 1000000)
                        {
                            Common.Log.Write(Common.Log.Type.ErrorAlert, string.Format("id {0} Unexpected payload size for command {1} of {2}: {3}: {4}; data.Length: {5};\ndata: {6}", mHardwareSocket?.mIdentifier, command, payloadSize, nameof(bytesRead), bytesRead, data?.Length, data?.ToHexString()));
                            return;
                        }

                        //make sure we have at least the payload received (unless the payload is 0 size)
                        if (payloadSize <= data.Length - bytesRead)
                        {
                            //we have the full payload bundle so let's create a message right now, and notify the UX
                            byte[] tmp = new byte[payloadSize];
                            Array.Copy(data, bytesRead, tmp, 0, payloadSize);
                            // Subscribers get their own copy, separate from the data set kept for
                            // logging.
                            MessageReceived?.Invoke((HardwareCommands)command, tmp);

                            //store a data set and update for the next message
                            mCurrentDataSet = new CurrentDataSet((HardwareCommands)command, payloadSize);
                            Array.Copy(data, bytesRead, mCurrentDataSet.Payload, 0, payloadSize);
                            mCurrentDataSet.PayloadBytesRead += payloadSize;

                            mLastSuccessfulDataSet = mCurrentDataSet;
                            mCurrentDataSet = null; //done with this message, so set to null; loop continues until all data is processed

                            bytesRead += payloadSize;

                            continue;
                        }
                        else
                        {
                            //the data is split, so save the state.
                            var bytesStoredInCaseOfSplitCommand = data.Length - bytesRead;
                            mCurrentDataSet = new CurrentDataSet((HardwareCommands)command, payloadSize);
                            // PayloadBytesRead is 0 for a new set, so the stored bytes start at
                            // the beginning of Payload.
                            Array.Copy(data, bytesRead, mCurrentDataSet.Payload , mCurrentDataSet.PayloadBytesRead, bytesStoredInCaseOfSplitCommand);
                            mCurrentDataSet.PayloadBytesRead += bytesStoredInCaseOfSplitCommand;

                            //the next read will be the continuation of the post
                            bytesRead += bytesStoredInCaseOfSplitCommand;
                        }
                    } //else
                } // while
            } // try
            catch (Exception oh)
            {
                // An exception from a MessageReceived subscriber also lands here and drops the
                // rest of the chunk, though mCurrentDataSet keeps whatever state it had.
                Common.Log.Write(oh);
                Common.Log.Write(string.Format("id {0} mCurrentDataSet: {1}\n{2}: {3}; data.Length: {4}; data: {5}", mHardwareSocket?.mIdentifier, mCurrentDataSet?.LogInfo(), nameof(bytesRead), bytesRead, data?.Length, data?.ToHexString()));
                Common.Log.Write("id " + mHardwareSocket?.mIdentifier + " LastSuccessfulDataSet: " + mLastSuccessfulDataSet?.LogInfo() + "\n" + nameof(bytesRead));
            }
        }        

        public string GetDataSetDebugInfo()
        {
            return mCurrentDataSet?.LogInfo() ?? "{empty data set}";
        }
    }
}
