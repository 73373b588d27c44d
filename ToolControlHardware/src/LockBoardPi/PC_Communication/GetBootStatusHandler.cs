/*
 * Answers a boot-status request from a response built once in the constructor, packing its status,
 * version and two checksums into a seven-byte ReportBootStatus message; any request payload is
 * ignored.
 */
using Common;
using ToolControlHardware.Communication.Commands;
using System;

namespace ToolControlHardware.LockBoardPi.PC_Communication
{
    public class GetBootStatusHandler : ICommandHandler
    {
        BootStatusResponse mResponse;

        public bool BootModeSupport => true;

        public GetBootStatusHandler(BootStatusResponse.BootModeStatusValues status, ushort versionId)
        {
            // versionId is passed for all three numeric arguments of BootStatusResponse.
            mResponse = new BootStatusResponse(status, versionId, versionId, versionId);
        }

        public void ProcessData(byte[] data)
        {
        }

        public string LogData()
        {
            return string.Empty;
        }

        public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
        {
            // Layout: the status byte, then GetByte(0) and GetByte(1) of the version, then of the
            // calculated checksum, then of the stored checksum.
            var data = new byte[] {
                (byte)mResponse.BootModeStatus,
                mResponse.Version.GetByte(0),
                mResponse.Version.GetByte(1),
                mResponse.CalculatedChecksum.GetByte(0), mResponse.CalculatedChecksum.GetByte(1),
                mResponse.StoredChecksum.GetByte(0), mResponse.StoredChecksum.GetByte(1),
            };
            sendMessage(HardwareCommands.ReportBootStatus, data, mResponse.LogInfo());
        }
    }
}
