/*
 * Binds the current pcProx native library with P/Invoke behind IRFIdeasHw, and the Linux subclass
 * reuses it unchanged. Only Connect and GetLibraryVersion catch DllNotFoundException; every other
 * member throws if the library cannot be loaded. GetIdNumBits reads through GetActiveID32 and
 * GetIdNumBitsLegacy through GetActiveID, and both replace mIdBuffer, which GetIdByte then
 * indexes. Config loading from a file and part-number queries pass straight through to the
 * library.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Common;

namespace GuiShared.BadgeScanners
{
    /// <summary>
    /// The current pcProx API library (pcProxAPI.dll, libpcProxAPI.so on Linux). When the library
    /// is not installed, Connect logs that no reader can be used and returns false.
    /// </summary>
    public class RFIdeasPcProxApi : IRFIdeasHw
    {
        /// <summary>
        /// The same base name serves every platform; unlike the legacy class there is no file check
        /// before calling in.
        /// </summary>
        private const string LIBRARY = "pcProxAPI";

        [DllImport(LIBRARY)] private static extern short usbConnect();
        [DllImport(LIBRARY)] private static extern short USBDisconnect();
        [DllImport(LIBRARY)] private static extern short GetDevCnt();
        [DllImport(LIBRARY)] private static extern short SetActDev(short index);
        [DllImport(LIBRARY)] private static extern short GetActiveID(byte[] buffer, short bufferSize);
        [DllImport(LIBRARY)] private static extern short GetActiveID32(byte[] buffer, short bufferSize);
        [DllImport(LIBRARY)] private static extern uint GetLastLibErr();
        [DllImport(LIBRARY)] private static extern short GetLibVersion(ref short major, ref short minor, ref short dev);
        [DllImport(LIBRARY)] private static extern short GetLUID();
        [DllImport(LIBRARY)] private static extern short SetLUID(short luid);
        [DllImport(LIBRARY)] private static extern short WriteCfg();
        /// <summary>
        /// Takes a character index and returns a single byte, which GetPartNumberChar casts to
        /// char.
        /// </summary>
        [DllImport(LIBRARY)] private static extern byte getPartNumberString(short index);
        [DllImport(LIBRARY)] private static extern short ReadDevCfgFmFile(string fileName);

        private byte[] mIdBuffer = new byte[0];

        public bool SupportsLoadConfigFromFile => true;

        public string GetLibraryVersion()
        {
            try
            {
                short major = 0, minor = 0, dev = 0;
                // With no library this call throws DllNotFoundException, and the catch below turns
                // it into fixed text instead of a version.
                GetLibVersion(ref major, ref minor, ref dev);
                return $"{major}.{minor}.{dev}";
            }
            catch (DllNotFoundException)
            {
                return "library not found";
            }
        }

        public bool Connect()
        {
            try
            {
                // Any nonzero native result is reported as true.
                return usbConnect() != 0;
            }
            catch (DllNotFoundException e)
            {
                // Only DllNotFoundException is caught here; any other exception from the call
                // propagates to the caller.
                Log.Write($"RFIDeas library not found, no badge reader can be used: {e.Message}");
                return false;
            }
        }

        public void Disconnect() => USBDisconnect();

        public int GetDeviceCount() => GetDevCnt();

        public void SetActiveDevice(short index) => SetActDev(index);

        /// <summary>
        /// A nonzero result from the native file read counts as loaded.
        /// </summary>
        public bool LoadConfigFromFile(string configPath) => ReadDevCfgFmFile(configPath) != 0;

        public int GetDeviceUserID() => GetLUID();

        /// <summary>
        /// The id is written to the reader's own memory, so it keeps it across reconnects.
        /// </summary>
        public void SetDeviceUserID(short luid)
        {
            SetLUID(luid);
            WriteCfg();
        }

        public string GetGeneralDeviceLogInfo() => $"Readers: {GetDevCnt()}; LUID: {GetLUID()}; Library: {GetLibraryVersion()}; ";

        /// <summary>
        /// The ushort index is cast to short, so 40000 becomes -25536.
        /// </summary>
        public char GetPartNumberChar(ushort index) => (char)getPartNumberString((short)index);

        public void LogReaderConfigInfo(bool doingStringFormatting, StringBuilder logString)
        {
            logString.Append($"String formatting: {doingStringFormatting}; ");
        }

        public int GetLastLibraryError() => (int)GetLastLibErr();

        /// <summary>
        /// The 32-byte-capable read; the returned count is the native result as is.
        /// </summary>
        public int GetIdNumBits(int bufferSize)
        {
            // Each read replaces mIdBuffer, so bytes from an earlier read are gone.
            mIdBuffer = new byte[bufferSize];
            return GetActiveID32(mIdBuffer, (short)bufferSize);
        }

        public int GetIdNumBitsLegacy(int bufferSize)
        {
            mIdBuffer = new byte[bufferSize];
            return GetActiveID(mIdBuffer, (short)bufferSize);
        }

        /// <summary>
        /// Throws IndexOutOfRangeException before any read, when the array is empty, or at an index
        /// at or past the last read's bufferSize.
        /// </summary>
        public byte GetIdByte(short index) => mIdBuffer[index];
    }
}
