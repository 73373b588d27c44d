using System;
using System.Net;
using System.Net.Sockets;

namespace ToolControlHardware.Communication.Sockets
{
    /// <summary>
    /// Wraps one TCP socket to the hardware, either connecting out or accepting a single inbound
    /// connection, and raises raw byte chunks as they arrive.
    /// </summary>
    public class HardwareSocket
    {
        #region declarations

        // events
        public event Action<byte[]> DataReceived;
        /// <summary>
        /// Raised true once a connection is up and false when it drops; in client mode a failed
        /// connect also raises false.
        /// </summary>
        public event Action<bool> ConnectionChangedEvent;

        // state

        private readonly object mDisposeLock = new object();

        /// <summary>
        /// Used only as a prefix in log messages.
        /// </summary>
        public string mIdentifier = null;

        // socket stuff
        private Socket mListenerSocket = null;
        private Socket mSocket = null;
        private readonly IPEndPoint mSocketEndPoint = null;
        /// <summary>
        /// Receive size and buffer are fixed at construction; each read delivers at most this many
        /// bytes, so larger messages arrive over several reads.
        /// </summary>
        private int mReceiveBufferSize = 0;
        private byte[] mReceiveBuffer = null;
        private bool mIsServer = false;
        private bool mMakingConnection = false;

        #endregion

        #region properties

        /// <summary>
        /// check connected status
        /// </summary>
        public bool Connected => mSocket?.Connected ?? false;

        #endregion

        #region constructor
        /// <summary>
        /// initial ctor
        /// </summary>
        /// <param name="identity">the identifier used in log messages</param>
        /// <param name="IpAddress">the IP address to connect to or listen on</param>
        /// <param name="port">the destination port</param>
        /// <param name="receiveBufferSize">what size buffer should the receive use</param>
        /// <param name="isServer">listen for a connection instead of connecting</param>
        public HardwareSocket(string identity, string IpAddress, int port, int receiveBufferSize, bool isServer)
        {
            mIdentifier = identity;

            mReceiveBufferSize = receiveBufferSize;
            mReceiveBuffer = new byte[receiveBufferSize];
            mIsServer = isServer;
            // IPAddress.Parse throws on a malformed address, so a bad address fails here rather
            // than at connect time.
            mSocketEndPoint = new IPEndPoint(IPAddress.Parse(IpAddress), port);
        }

        #endregion

        #region public methods
        /// <summary>
        /// disconnect the hardware socket
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Shares the lock with CloseSocket so a dispose and a reset on another thread do
                // not both close the same socket.
                lock (mDisposeLock)
                {
                    if (mSocket != null)
                    {
                        // A socket that exists but is not connected is left open and keeps its
                        // reference here.
                        if (mSocket.Connected)
                        {
                            mSocket.Shutdown(SocketShutdown.Both);
                            mSocket.Close();
                            mSocket = null;
                        }
                    }

                    if (mListenerSocket != null)
                    {
                        mListenerSocket.Close();
                    }
                }
            }
            catch (Exception oh)
            {
                Common.Log.Write(string.Format("safety catch on socket dispose: {0}", oh));
            }
        }

        /// <summary>
        /// starts the connection process
        /// </summary>
        public void StartConnecting()
        {
            if (mIsServer)
            {
                BeginListening();
            }
            else
            {
                BeginConnecting();
            }
        }

        private void BeginConnecting()
        {
            if (Connected)
            {
                return;
            }

            // Closing a socket with a pending connect makes the callback fire quickly with an
            // error, which clears mMakingConnection; the caller must call again to retry.
            if ((mSocket != null) && mMakingConnection)
            {
                //if we were already connecting, close the socket to force the callback to be called quickly
                mSocket.Close();
                return;
            }

            mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Non-blocking, with the connect running through BeginConnect, so this call returns at
            // once.
            mSocket.Blocking = false;
            mMakingConnection = true;
            // The socket itself is passed as state so the callback ends the connect on the socket
            // that started it.
            mSocket.BeginConnect(mSocketEndPoint, OnConnectComplete, mSocket);
        }

        private void OnConnectComplete(IAsyncResult iar)
        {
            bool connected = false;
            try
            {
                mMakingConnection = false;
                mSocket = (Socket)iar.AsyncState;
                mSocket.EndConnect(iar);
                connected = mSocket.Connected;
                if (connected)
                {
                    SocketRead();
                }
            }
            catch (Exception oh)
            {
                Common.Log.Write(string.Format("{0}: {1}", mIdentifier, oh));
            }
            // Raised whether or not the connect succeeded, so subscribers can schedule a retry on
            // false.
            ConnectionChangedEvent?.Invoke(connected);
        }


        #region server stuff
        private void BeginListening()
        {
            // The listener is created once and reused, so a later reconnect only needs a new
            // accept.
            if (mListenerSocket == null)
            {
                mListenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Allows rebinding the port while an earlier listener's connections are still
                // closing.
                mListenerSocket.ExclusiveAddressUse = false;
                mListenerSocket.Bind(mSocketEndPoint);
                mListenerSocket.Listen(100);
                mListenerSocket.LingerState = new LingerOption(false, 0);
            }
            // Only one accepted connection is served; while mSocket is set, no new accept is
            // started.
            if (mSocket == null)
            {
                mMakingConnection = true;
                mListenerSocket.BeginAccept(OnAcceptComplete, mSocket);
            }
        }

        private void OnAcceptComplete(IAsyncResult iar)
        {
            bool connected = false;
            try
            {
                mMakingConnection = false;
                mSocket = mListenerSocket.EndAccept(iar);

                if (mSocket != null)
                {
                    connected = mSocket.Connected;
                }

                // Unlike client mode, no event is raised when the accept yields no connection;
                // accepting just starts again.
                if (connected)
                {
                    SocketRead();
                    ConnectionChangedEvent?.Invoke(connected);
                }
                else
                {
                    mListenerSocket.BeginAccept(OnAcceptComplete, mSocket);
                }
            }
            catch (ObjectDisposedException)
            {
                Common.Log.Write("debug - expected objectdisposedexception");
                mListenerSocket = null;
            }
            catch (Exception oh)
            {
                Common.Log.Write(string.Format("{0}: {1}", mIdentifier, oh));
            }
        }

        #endregion server stuff

        /// <summary>
        /// send data over the socket
        /// </summary>
        /// <param name="buffer">the data to send</param>
        public void Send(byte[] buffer)
        {
            // send the data to the other side
            mSocket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, OnSocketSendComplete, null);
        }

        #endregion

        #region private methods

        private void OnSocketSendComplete(IAsyncResult result)
        {
            try
            {
                // The socket may be closed and nulled by a reset before the send completes.
                if (mSocket != null)
                {
                    int bytesRead = mSocket.EndSend(result);
                }
            }
            catch (Exception oh)
            {
                Common.Log.Write(string.Format("{0}: {1}", mIdentifier, oh));
            }
        }

        /// <summary>
        /// set up socket read
        /// </summary>
        private void SocketRead()
        {
            if (mSocket?.Connected ?? false)
            {
                // Only one receive is ever outstanding, so the shared buffer is not overwritten
                // before the callback copies it out.
                mSocket.BeginReceive(mReceiveBuffer, 0, mReceiveBufferSize, SocketFlags.None, OnSocketDataReceived, null);
            }
        }

        /// <summary>
        /// receive data from the hardware
        /// </summary>
        /// <param name="result"></param>
        private void OnSocketDataReceived(IAsyncResult result)
        {
            bool readAgain = false;

            try
            {
                try
                {
                    //EndReceive returns when there's data; can be 0.
                    int bytesReceived = mSocket.EndReceive(result);
                    // A zero-byte read means the peer shut down its side, so no further read is
                    // started.
                    if (bytesReceived == 0)
                    {
                        //hardware side closed the socket nicely... we need to too.  From the MSDN:
                        // "If the remote host shuts down the Socket connection with the Shutdown method,
                        // and all available data has been received, the EndReceive method will complete immediately and return 0 bytes."

                        Common.Log.Write($"{mIdentifier}: closed our socket nicely.");

                        //reset connection
                        ResetConnection();
                        ConnectionChangedEvent?.Invoke(false);
                    }
                    else
                    {
                        // lets make a copy of the real data received, so we only pass the data that was received to the delegate.
                        byte[] realData = new byte[bytesReceived];
                        // Copied because the next receive reuses mReceiveBuffer while subscribers
                        // may still hold this data.
                        Array.Copy(mReceiveBuffer, realData, bytesReceived);

                        //we're not done until we close the connection by setting "connected" to false inside the if section above

                        readAgain = true;
                        DataReceived?.Invoke(realData);
                    }
                }
                catch (SocketException oh)
                {
                    Common.Log.Write(string.Format("{0}: {1}", mIdentifier, oh));

                    //10054 is mostly a broken pipe, which normally comes from the
                    //device closing out the connection abruptly (power loss, cable disconnect,
                    // etc).  Since that's the case, we reset the connection.
                    if (oh.ErrorCode == 10054)
                    {
                        Common.Log.Write("got that error code");
                    }

                    //reset connection
                    ResetConnection();
                    ConnectionChangedEvent?.Invoke(false);
                }
                catch (Exception oh)
                {
                    Common.Log.Write(string.Format("{0}: {1}", mIdentifier, oh));
                    // Errors other than socket errors, including exceptions thrown by DataReceived
                    // subscribers, keep the read loop going.
                    readAgain = true; 
                }
            }
            finally
            {
                // Started in finally so a read is re-armed even after a handler throws.
                if (readAgain)
                {
                    SocketRead();
                }
            }
        }

        /// <summary>
        /// reset the connection
        /// </summary>
        public void ResetConnection()
        {
            // In server mode an open socket is shut down first; mSocket must not be null here, or
            // this throws.
            if (mListenerSocket != null)
            {
                if (mSocket.Connected)
                {
                    mSocket.Shutdown(SocketShutdown.Both);
                }
                CloseSocket();
            }
            else
            {
                CloseSocket();
            }
        }

        /// <summary>
        /// this method is used to safely close the socket when called from at different times from different threads
        /// </summary>
        private void CloseSocket()
        {
            lock (mDisposeLock)
            {
                mSocket?.Close();
                mSocket = null;
            }
        }

        #endregion
    }
}
