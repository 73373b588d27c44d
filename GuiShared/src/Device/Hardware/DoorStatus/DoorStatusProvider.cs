/*
 * Reacts to door status messages from the hardware and sends door commands through the command
 * executer. HardwareMessageHandler accepts only UnlockDoorStatus messages and hands their payload
 * to ProcessDoorStatus. That method replies over the hardware interface, checks the payload size,
 * parses it into DoorStatusData, logs it and raises DoorStatusUpdated. UnlockDoor and
 * DoorStatusRequest each queue a new command object whose callback receives the CommandResults.
 */
using System;
using Common;
using GuiShared.Device.Hardware.Commands;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.DoorStatus
{
    public class DoorStatusProvider : IDoorStatusProvider, IHardwareMessageHandler
    {
        /// <summary>
        /// declare event to announce status updates
        /// </summary>
        public event Action<DoorStatusData> DoorStatusUpdated;

        private readonly IHardwareInterface mHardwareInterface;
        private readonly IHardwareCommandExecuter mCommandExecutor;

        public DoorStatusProvider(IHardwareInterface hardwareInterface, IHardwareCommandExecuter commandExecutor)
        {
            mHardwareInterface = hardwareInterface;

            mCommandExecutor = commandExecutor;
        }
                
        /// <summary>
        /// Returns true only for UnlockDoorStatus, after processing it; any other command returns
        /// false and is left unhandled here.
        /// </summary>
        public bool HardwareMessageHandler(HardwareCommands command, byte[] payload)
        {
            switch (command)
            {
                case HardwareCommands.UnlockDoorStatus:
                    ProcessDoorStatus(payload);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// process door status input
        /// </summary>
        /// <param name="payload"></param>
        public void ProcessDoorStatus(byte[] payload)
        {
            //send NACK so it doesn't have to keep rebroadcasting
            mHardwareInterface.CommandSend((HardwareCommands)HardwareResponseCodes.Nack,
                new[] {(byte) 0x30, (byte) 0x00});

            // The reply above is sent before this check, so even a payload of the wrong size is
            // answered; only a payload of exactly two bytes is parsed and announced.
            if (payload.Length != 2)
            {
                Log.Write(Log.Type.Exception,
                    "Unexpected DoorStatus payload received: " + payload.ToHexString());
                return;
            }

            DoorStatusData data = new DoorStatusData(payload);
            Log.Write(data.LogInfo());
            // Subscribers run synchronously on the calling thread; with no subscribers the parsed
            // data is only logged.
            DoorStatusUpdated?.Invoke(data);
        }


        public void UnlockDoor(Action<CommandResults> callback)
        {
            mCommandExecutor.SendCommandToDevice(new UnlockDoorCommand(callback,2000)); 
        }

        public void DoorStatusRequest(Action<CommandResults> callback)
        {
            mCommandExecutor.SendCommandToDevice(new DoorStatusRequestCommand(callback));
        }

        /// <summary>
        /// Declines every error report by returning false.
        /// </summary>
        public bool ReportErrorStateHandler(ToolControlHardware.Communication.Commands.ReportErrorStateErrors error)
        {
            return false;
        }
    }
}
