namespace ToolControlHardware.Communication.Commands
{
    public static class EE_CommandWrapper
    {
        /// <summary>
        /// Frames a message for the socket: the command (2 bytes), the payload length (4 bytes),
        /// both little-endian, then the payload. A null payload is sent as empty.
        /// </summary>
        public static byte[] CreateEECommand(HardwareCommands command, byte[] data)
        {
            int length = data?.Length ?? 0;
            byte[] buffer = new byte[6 + length];
            buffer[0] = (byte)((int)command);
            buffer[1] = (byte)((int)command >> 8);
            buffer[2] = (byte)length;
            buffer[3] = (byte)(length >> 8);
            buffer[4] = (byte)(length >> 16);
            buffer[5] = (byte)(length >> 24);
            if (length > 0)
            {
                data.CopyTo(buffer, 6);
            }
            return buffer;
        }
    }
}
