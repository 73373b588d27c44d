/*
 * Wraps the legacy pcProx native library through P/Invoke behind IRFIdeasHw, with each member
 * forwarding to one native export. Reads fill mIdBuffer, which GetIdNumBits or GetIdNumBitsLegacy
 * replaces and GetIdByte then indexes, so a read must come before any byte access. Where the
 * library lacks a feature, the class gives a fixed answer: config loading returns false and the
 * part number is '\0'. IsLibraryPresent checks for the DLL file without calling into it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GuiShared.BadgeScanners
{
    /// <summary>
    /// The 2015-era pcProx library, for readers the current library does not connect to. It has
    /// no part number, no 32-byte reads and no configuration files.
    /// </summary>
    public class RFIDeasPcProxLegacy : IRFIdeasHw
    {
        /// <summary>
        /// Base name the runtime binds to the native library; IsLibraryPresent appends .dll to this
        /// same name.
        /// </summary>
        private const string LIBRARY = "pcProxAPILegacy";

        [DllImport(LIBRARY)] private static extern short usbConnect();
        [DllImport(LIBRARY)] private static extern short USBDisconnect();
        [DllImport(LIBRARY)] private static extern short GetDevCnt();
        [DllImport(LIBRARY)] private static extern short SetActDev(short index);
        /// <summary>
        /// The short it returns is passed on unchanged by GetIdNumBitsLegacy as the id's bit count.
        /// </summary>
        [DllImport(LIBRARY)] private static extern short GetActiveID(byte[] buffer, short bufferSize);
        [DllImport(LIBRARY)] private static extern uint GetLastLibErr();
        [DllImport(LIBRARY)] private static extern short GetLibVersion(ref short major, ref short minor, ref short dev);
        [DllImport(LIBRARY)] private static extern short GetLUID();
        [DllImport(LIBRARY)] private static extern short SetLUID(short luid);
        [DllImport(LIBRARY)] private static extern short WriteCfg();

        private byte[] mIdBuffer = new byte[0];

        public static bool IsLibraryPresent()
        {
            // Looks only in the application base directory, so a copy found elsewhere on the
            // search path still counts as absent here.
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LIBRARY + ".dll"));
        }

        public bool SupportsLoadConfigFromFile => false;

        public string GetLibraryVersion()
        {
            short major = 0, minor = 0, dev = 0;
            // The native status result is ignored; version numbers the call does not set stay 0.
            GetLibVersion(ref major, ref minor, ref dev);
            return $"{major}.{minor}.{dev} (legacy)";
        }

        /// <summary>
        /// Any nonzero native result is reported as connected.
        /// </summary>
        public bool Connect() => usbConnect() != 0;

        public void Disconnect() => USBDisconnect();

        public int GetDeviceCount() => GetDevCnt();

        public void SetActiveDevice(short index) => SetActDev(index);

        public bool LoadConfigFromFile(string configPath) => false;

        public int GetDeviceUserID() => GetLUID();

        public void SetDeviceUserID(short luid)
        {
            SetLUID(luid);
            // WriteCfg follows SetLUID so the new id is written out after it is set.
            WriteCfg();
        }

        public string GetGeneralDeviceLogInfo() => $"Readers: {GetDevCnt()}; LUID: {GetLUID()}; Library: {GetLibraryVersion()}; ";

        /// <summary>
        /// The legacy library reports no part number; the empty answer makes the scanner use the
        /// smaller read buffer.
        /// </summary>
        public char GetPartNumberChar(ushort index) => '\0';

        public void LogReaderConfigInfo(bool doingStringFormatting, StringBuilder logString)
        {
            logString.Append($"Legacy driver, custom config file and PC/SC not available; String formatting: {doingStringFormatting}; ");
        }

        public int GetLastLibraryError() => (int)GetLastLibErr();

        /// <summary>
        /// Both read paths use GetActiveID, since this library has no 32-byte read.
        /// </summary>
        public int GetIdNumBits(int bufferSize) => GetIdNumBitsLegacy(bufferSize);

        public int GetIdNumBitsLegacy(int bufferSize)
        {
            // A fresh array per read, so GetIdByte sees only the latest read; before any read the
            // empty array makes every index throw IndexOutOfRangeException.
            mIdBuffer = new byte[bufferSize];
            // The size is narrowed to short, so a value such as 40000 wraps to -25536.
            return GetActiveID(mIdBuffer, (short)bufferSize);
        }

        public byte GetIdByte(short index) => mIdBuffer[index];
    }
}
