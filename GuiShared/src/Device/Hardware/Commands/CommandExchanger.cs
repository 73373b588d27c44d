/*
 * In-memory endpoint that stands in for a hardware link. CommandSend calls the partner's
 * ReceiveMessage, which raises MessageReceived synchronously on the partner's thread of call. Each
 * side is opened with StartConnecting, and the connection event fires on each side once both are
 * open.
 */
using System;
using ToolControlHardware.Communication.Commands;

using GuiShared.Device.Hardware.Interfaces;

namespace GuiShared.Device.Hardware.Commands
{
    public class CommandExchanger : ICommandExchanger, IHardwareInterface
    {
        private CommandExchanger mPartner;

        public bool IsOpened { get; set; } = false;
        /// <summary>
        /// True only when both this side and its partner have been opened.
        /// </summary>
        public bool Connected => IsOpened && mPartner.IsOpened;

        public event Action<HardwareCommands, byte[]> MessageReceived;
        public event Action<ICommandExchanger, bool> ConnectionChangedEvent;

        public CommandExchanger(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void SetPartner(CommandExchanger partner)
        {
            mPartner = partner;
        }

        /// <summary>
        /// With no partner set, the command is dropped without notice.
        /// </summary>
        public void CommandSend(HardwareCommands command, byte[] data)
        {
            if (mPartner != null)
                mPartner.ReceiveMessage(command, data);
        }

        public void ReceiveMessage(HardwareCommands command, byte[] data)
        {
            MessageReceived?.Invoke(command, data);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Worked order: left opens first, and right logs that it is not open yet, so no event
        /// fires. When right opens, it calls left.PartnerConnected, which fires left's event, and
        /// then right fires its own. Each side gets the event exactly once both are open.
        /// </summary>
        public void StartConnecting()
        {
            Common.Log.Write(Name + " : start connecting");
            IsOpened = true;
            if (mPartner != null)
            {
                mPartner.PartnerConnected();
                if ((mPartner?.IsOpened ?? false))
                {
                    Common.Log.Write(Name + " : partner is opened, firing connection change event");
                    ConnectionChangedEvent?.Invoke(this, true);
                }
            }
        }

        public void PartnerConnected()
        {
            if (IsOpened)
            {
                Common.Log.Write(Name + " : partner connected, is opened, firing connection change event");
                ConnectionChangedEvent?.Invoke(this, true);
            }
            else
            {
                Common.Log.Write(Name + " : partner connected, not opened yet");
            }
        }
    }
}
