/*
 * Decodes a seven-byte boot status reply into a mode flag, a version and two checksums, or builds
 * the same record from given values. Payloads of any other length are logged and rejected with
 * ArgumentException.
 */
using System;
using Common;
using static ToolControlHardware.Communication.Commands.BootStatusResponse;

namespace ToolControlHardware.Communication.Commands
{
    public class BootStatusResponse
    {
        public enum BootModeStatusValues
        {
            ApplicationMode,
            BootMode,
            /// <summary>
            /// BootModeActive has the same value as BootMode, so both names compare equal.
            /// </summary>
            BootModeActive = BootMode
        }

        public BootModeStatusValues BootModeStatus { get; }
        public UInt16 Version { get; }
        public UInt16 StoredChecksum { get; }
        public UInt16 CalculatedChecksum { get; }

        public BootStatusResponse(byte[] payload)
        {
            if (payload.Length != 7)
            {
                Common.Log.Write(Common.Log.Type.ErrorAlert, "Expected payload length 7, got " + payload.ToHexString());
                throw new ArgumentException("invalid payload received");
            }

            // Byte 0 is cast without a range check, so values other than 0 or 1 become unnamed
            // enum values.
            BootModeStatus = (BootModeStatusValues)payload[0];
            // Each field is little-endian: bytes 0x34, 0x12 give 0x1234.
            Version = (UInt16)(payload[1] + (payload[2] << 8));
            // The calculated checksum comes before the stored one in the payload.
            CalculatedChecksum = (UInt16)(payload[3] + (payload[4] << 8));
            StoredChecksum = (UInt16)(payload[5] + (payload[6] << 8));
        }

        public BootStatusResponse(BootModeStatusValues status, UInt16 version, UInt16 storedChecksum, UInt16 calculatedChecksum)
        {
            BootModeStatus = status;
            Version = version;
            CalculatedChecksum = calculatedChecksum;
            StoredChecksum = storedChecksum;
        }

        /// <summary>
        /// "X2" pads to at least two hex digits, so 5 prints as 05 and 0x1234 prints as 1234.
        /// </summary>
        public string LogInfo() => $"{nameof(BootModeStatus)}={BootModeStatus.ToString()}; {nameof(Version)}={Version.ToString("X2")}; {nameof(StoredChecksum)}={StoredChecksum.ToString("X2")}; {nameof(CalculatedChecksum)}={CalculatedChecksum.ToString("X2")}";
    }
}
