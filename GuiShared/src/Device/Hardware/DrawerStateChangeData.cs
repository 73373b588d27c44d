/*
 * Decodes a drawer event payload. A first byte of 0 is a close report whose next bytes give the
 * scan result, a zero-based drawer index and a little-endian line number; any other first byte is
 * the number of the drawer that opened.
 */
namespace GuiShared.Device.Hardware
{
    public class DrawerStateChangeData
    {
        public int DrawerNumber { get; }
        public bool IsOpen { get; }
        public bool IsGoodScan { get; }
        public int LastLineSeen { get; }

        public DrawerStateChangeData(byte[] payload)
        {
            var i = 0;
            var drawerNum = payload[i++];
            if (drawerNum == 0)
            {
                IsGoodScan = payload[i++] == 0;
                DrawerNumber = payload[i++] + 1;
                LastLineSeen = payload[i++] | (payload[i++] << 8);
            }
            else
            {
                DrawerNumber = drawerNum;
                IsOpen = true;
            }
        }

        public DrawerStateChangeData(int drawerNumber, bool isOpen, bool isGoodScan, int lastLineSeen = 0)
        {
            DrawerNumber = drawerNumber;
            IsOpen = isOpen;
            IsGoodScan = isGoodScan;
            LastLineSeen = lastLineSeen;
        }

        public DrawerStateChangeData()
        {
            IsOpen = false;
            IsGoodScan = false;
            LastLineSeen = 0;
            DrawerNumber = 0;
        }

        public string LogInfo()
        {
            if (IsOpen)
            {
                return $"{nameof(DrawerNumber)} {DrawerNumber} open";
            }

            return $"{nameof(DrawerNumber)} {DrawerNumber} closed. {nameof(IsGoodScan)} = {IsGoodScan} {nameof(LastLineSeen)} = {LastLineSeen} from back.";
        }
    }
}
