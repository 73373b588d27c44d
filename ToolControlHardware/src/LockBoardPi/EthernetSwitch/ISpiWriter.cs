namespace ToolControlHardware.LockBoardPi.EthernetSwitch
{
    /// <summary>
    /// Writes one register of a connected SPI device as a three-byte transfer.
    /// </summary>
    public interface ISpiWriter
    {
        void Write(byte command, byte address, byte data);
    }
}
