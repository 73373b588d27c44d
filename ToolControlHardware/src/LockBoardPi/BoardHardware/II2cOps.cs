namespace ToolControlHardware.LockBoardPi.BoardHardware
{
    /// <summary>
    /// Transfers with one connected I2C device.
    /// </summary>
    public interface II2cOps
    {
        void Write(byte[] buffer);

        void Read(byte[] buffer);

        /// <summary>
        /// Writes the command byte, then reads buffer.Length bytes in the same transaction.
        /// </summary>
        void WriteRead(byte command, byte[] buffer);
    }
}
