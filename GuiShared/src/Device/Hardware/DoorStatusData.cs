/*
 * Decodes a two-byte door status payload: bit 7 of byte 0 set means unlocking, bit 0 of byte 0
 * clear means locked, bit 0 of byte 1 clear means closed; for example {0x80, 0x01} gives
 * unlocking, locked and open.
 */
namespace GuiShared.Device.Hardware
{
    public class DoorStatusData
    {
        public bool UnlockingInProcess { get; }
        public bool IsLocked { get; }
        public bool IsClosed { get; }

        public DoorStatusData(byte[] payload)
        {
            UnlockingInProcess = (payload[0] & 128) != 0;
            IsLocked = (payload[0] & 1) == 0;
            IsClosed = (payload[1] & 1) == 0;
        }

        public DoorStatusData(bool unlockingInProcess, bool isLocked, bool isClosed)
        {
            UnlockingInProcess = unlockingInProcess;
            IsLocked = isLocked;
            IsClosed = isClosed;
        }

        public string LogInfo()
        {
            return $"{nameof(DoorStatusData)}: {nameof(IsLocked)}: {IsLocked} {nameof(IsClosed)}: {IsClosed} {nameof(UnlockingInProcess)}: {UnlockingInProcess}";
        }
    }
}
