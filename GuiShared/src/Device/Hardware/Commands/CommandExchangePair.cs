/*
 * Builds two in-memory exchangers named left and right and links each to the other, so a command
 * sent on one side arrives as a message on the other side.
 */
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    public class CommandExchangePair
    {
        public CommandExchanger LeftSide { get; private set; }
        public CommandExchanger RightSide { get; private set; }

        public CommandExchangePair()
        {
            LeftSide = new CommandExchanger("left");
            RightSide = new CommandExchanger("right");

            LeftSide.SetPartner(RightSide);
            RightSide.SetPartner(LeftSide);
        }
    }
}
