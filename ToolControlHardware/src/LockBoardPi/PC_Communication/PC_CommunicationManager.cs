using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.LockBoardPi.PC_Communication
{
    /// <summary>
    /// The board's end of the PC link. Each message from the PC gets a new handler from the
    /// factory, which answers over the same link. Init asks the getter for the link each time, so
    /// ReInit closes the old one and may get a new one.
    /// </summary>
    public class PC_CommunicationManager : IDisposable
    {
        private const string LOG_PREFIX = "PC";

        private readonly Func<HardwareCommands, ICommandHandler> mCommandHandlerFactory;
        private readonly Func<ICommandExchanger> mCommunicationLayerGetter;
        private ICommandExchanger mCommunicationLayer;

        public event Action<bool> ConnectionChangedEvent;

        public PC_CommunicationManager(Func<HardwareCommands, ICommandHandler> commandHandlerFactory, Func<ICommandExchanger> communicationLayerGetter)
        {
            mCommandHandlerFactory = commandHandlerFactory;
            mCommunicationLayerGetter = communicationLayerGetter;
        }

        public void Init()
        {
            mCommunicationLayer = mCommunicationLayerGetter();
            if (mCommunicationLayer != null)
            {
                mCommunicationLayer.MessageReceived += OnMessageReceived;
                mCommunicationLayer.ConnectionChangedEvent += OnConnectionChanged;
                mCommunicationLayer.StartConnecting();
            }
        }

        public void ReInit()
        {
            DisplayLogHelper.Add(LOG_PREFIX, "Re-initializing", "-");
            Dispose();
            Init();
        }

        public void Dispose()
        {
            if (mCommunicationLayer != null)
            {
                mCommunicationLayer.MessageReceived -= OnMessageReceived;
                mCommunicationLayer.ConnectionChangedEvent -= OnConnectionChanged;
                mCommunicationLayer.Dispose();
                mCommunicationLayer = null;
            }
        }

        public void CommandSend(HardwareCommands command, byte[] data)
        {
            SendMessage(command, data, string.Empty);
        }

        /// <summary>
        /// Nothing is sent while the PC is not connected.
        /// </summary>
        private void SendMessage(HardwareCommands command, byte[] data, string logInfo)
        {
            var communicationLayer = mCommunicationLayer;
            if (communicationLayer?.Connected ?? false)
            {
                DisplayLogHelper.Add(LOG_PREFIX, command, logInfo, data, true);
                communicationLayer.CommandSend(command, data);
            }
            else
            {
                DisplayLogHelper.Add(LOG_PREFIX, command, "NOT SENT, NOT CONNECTED " + logInfo, data, true);
            }
        }

        private void OnConnectionChanged(ICommandExchanger communicationLayer, bool isConnected)
        {
            ConnectionChangedEvent?.Invoke(isConnected);
        }

        /// <summary>
        /// A handler that throws (a short payload, an unknown value) is logged and the PC gets no
        /// answer.
        /// </summary>
        private void OnMessageReceived(HardwareCommands command, byte[] data)
        {
            try
            {
                ICommandHandler handler = mCommandHandlerFactory(command);
                handler.ProcessData(data);
                DisplayLogHelper.Add(LOG_PREFIX, command, handler.LogData(), data);
                handler.Respond(SendMessage);
            }
            catch (Exception ex)
            {
                DisplayLogHelper.Add(LOG_PREFIX, command, "ERROR = " + ex.Message, data);
            }
        }
    }
}
