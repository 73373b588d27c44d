/*
 * Acknowledges a battery status request with a success response carrying no data. It then runs the
 * supplied update action on the thread pool, so the response goes out without waiting; the handler
 * reports no boot mode support.
 */
using ToolControlHardware.LockBoardPi.PC_Communication;
using System;
using ToolControlHardware.Communication.Commands;
using System.Threading.Tasks;

namespace ToolControlHardware.LockBoardPi.PowerSystem
{
    public class RequestBatteryControlStatusHandler : ICommandHandler
    {
        readonly Action mUpdateStatusRequest;
        public RequestBatteryControlStatusHandler(Action updateStatusRequest)
        {
            mUpdateStatusRequest = updateStatusRequest;
        }

        public bool BootModeSupport => false;

        public string LogData()
        {
            return null;
        }

        public void ProcessData(byte[] b)
        {
        }

        public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
        {
            new ResponseHandler(ToolControlHardware.Communication.Commands.HardwareResponseCodes.Success, null)
                .Respond(sendMessage);
            // Success has already been sent, so a failure inside the update is never reported back
            // to the requester.
            Task.Run(() => { mUpdateStatusRequest?.Invoke(); });
        }
    }
}
