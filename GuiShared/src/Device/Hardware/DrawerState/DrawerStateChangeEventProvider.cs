/*
 * Tracks the drawer state reported by the hardware: each DrawerStatus message is parsed into
 * DrawerStateChangeData, logged, kept as DrawerStateStatus and announced through
 * DrawerStateChangedEvent.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.DrawerState
{
    public class DrawerStateChangeEventProvider : IDrawerStateChangeEventProvider, IHardwareMessageHandler
    {
        public DrawerStateChangeData DrawerStateStatus { get; private set; }

        public event Action<DrawerStateChangeData> DrawerStateChangedEvent;

        public DrawerStateChangeEventProvider()
        {
            // Starts with a default instance so DrawerStateStatus is not null before the first
            // message arrives.
            DrawerStateStatus = new DrawerStateChangeData();
        }

        public bool HardwareMessageHandler(HardwareCommands command, byte[] payload)
        {
            switch (command)
            {
                case HardwareCommands.DrawerStatus:
                    ProcessBoxStatusCommand(payload);
                    break;
                default:
                    return false;
            }

            return true;
        }

        public void ProcessBoxStatusCommand(byte[] payload)
        {
            DrawerStateChangeData boxStatus = new DrawerStateChangeData(payload);
            Common.Log.Write(boxStatus.LogInfo());

            // The new status is stored before the event fires, so handlers reading
            // DrawerStateStatus see the same data they were passed.
            DrawerStateStatus = boxStatus;
            DrawerStateChangedEvent?.Invoke(boxStatus);
        }

        public bool ReportErrorStateHandler(ToolControlHardware.Communication.Commands.ReportErrorStateErrors error)
        {
            return false;
        }
    }
}
