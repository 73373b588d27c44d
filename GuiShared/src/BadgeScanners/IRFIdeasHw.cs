using System.Text;

namespace GuiShared.BadgeScanners
{
    /// <summary>
    /// Calls into an RFIDeas pcProx reader library. The calls act on the active reader and are
    /// not thread-safe; the caller serializes them.
    /// </summary>
    public interface IRFIdeasHw
    {
        bool SupportsLoadConfigFromFile { get; }

        string GetLibraryVersion();
        bool Connect();
        void Disconnect();
        int GetDeviceCount();
        void SetActiveDevice(short index);
        bool LoadConfigFromFile(string configPath);
        int GetDeviceUserID();
        void SetDeviceUserID(short luid);
        string GetGeneralDeviceLogInfo();
        char GetPartNumberChar(ushort index);
        void LogReaderConfigInfo(bool doingStringFormatting, StringBuilder logString);
        int GetLastLibraryError();

        /// <summary>
        /// Reads the last badge into an internal buffer and returns its length in bits, 0 when
        /// there is none; GetIdByte then reads the buffer.
        /// </summary>
        int GetIdNumBits(int bufferSize);
        int GetIdNumBitsLegacy(int bufferSize);
        byte GetIdByte(short index);
    }
}
