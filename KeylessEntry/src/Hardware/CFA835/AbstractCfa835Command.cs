/*
 * Base for CFA835 display commands. The constructor lays out the outgoing packet as command byte,
 * data length, data, then two CRC bytes, and GetCommandPayload hands that packet out.
 * ProcessResponse claims a reply only when the reply's command bits match this command, and
 * records the outcome in mResult. Finished then passes that outcome to ResultsCallback.
 */
using System;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.Interfaces;

namespace KeylessEntry.Hardware.CFA835;

internal abstract class AbstractCfa835Command : ICfa835CommandProvider, IGenericCommandProvider<CFA835Commands>
{
    #region Constants

    /// <summary>
    /// With no data bytes the packet is exactly this size, as for ClearDisplayCommand: 2 + 0 + 2 =
    /// 4.
    /// </summary>
    public const int MINIMUM_PACKET_SIZE = 4; // contains command reference number, data length, and a CRC    
    protected const int HEADER_SIZE_BYTES = 2;
    protected const int CRC_SIZE_BYTES = 2;
    /// <summary>
    /// The top two bits of a reply's first byte carry its type and the low six bits the command
    /// code; ProcessResponse splits the byte with these masks.
    /// </summary>
    internal const byte TypeResponseMask = 0b1100_0000;
    internal const byte TypeCommandMask = 0b0011_1111;

    internal const int NUM_DISPLAY_ROWS = 4;
    internal const int NUM_DISPLAY_COLUMNS = 20;
    protected const int ROW_COUNT = NUM_DISPLAY_ROWS;
    protected const int MAX_ROW_INDEX = NUM_DISPLAY_ROWS - 1;
    protected const int MAX_ROW_LENGTH = NUM_DISPLAY_COLUMNS;
    protected const int MAX_COL_INDEX = NUM_DISPLAY_COLUMNS - 1;

    internal const int NUM_STATUS_LEDS = 4;

    #endregion

    #region Fields

    public CFA835Results Response { get; protected set; } = CFA835Results.Command;
    protected readonly CFA835Commands mHeader;

    protected byte[] mPayload;

    /// <summary>
    /// Stays NoDataReceived until a matching reply is processed, so Finished reports that when none
    /// arrived.
    /// </summary>
    protected CommandResults mResult = CommandResults.NoDataReceived;

    #endregion

    #region Properties

    #region ICommandV2 Members

    public string DeviceID { get; set; } = "LCD";

    public int TimeoutMillisecs { get; } = 1000;

    #endregion

    #endregion

    protected AbstractCfa835Command(CFA835Commands header, int dataSize, Action<CommandResults> callback)
    {
        mHeader = header;
        ResultsCallback = callback;
        // The length travels in one byte, so 255 data bytes is the limit; a 20-character text line
        // gives a 24-byte packet.
        if (dataSize > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(dataSize), dataSize, "must fit in byte");
        }
        mPayload = new byte[HEADER_SIZE_BYTES + dataSize + CRC_SIZE_BYTES];
        mPayload[0] = (byte)header;
        mPayload[1] = (byte)dataSize;
    }

    #region ICommandV2 Members

    public virtual void Finished() 
    {
        ResultsCallback?.Invoke(mResult);
    }

    #endregion

    #region ICfa835CommandProvider Members

    public Action<CommandResults> ResultsCallback { get; set; }

    public virtual bool ProcessResponse(byte[] responsePayload)
    {
        // Only the command bits are compared, so a reply of any type for this command is claimed
        // and true returned; false lets the caller offer the reply elsewhere. A type matching none
        // of the four cases leaves mResult unchanged.
        if ((byte)(responsePayload[0] & TypeCommandMask) == (byte)mHeader)
        {
            Response = (CFA835Results)(responsePayload[0] & TypeResponseMask);
            switch (Response)
            {
                case CFA835Results.Response:
                    mResult = CommandResults.ResponseReceived;
                    break;
                case CFA835Results.ErrorResponse:
                    mResult = CommandResults.Error;
                    break;

                case CFA835Results.Command:
                case CFA835Results.Report:
                    mResult = CommandResults.UnexpectedCommand;
                    break;
            }

            return true;
        }

        return false;
    }

    public CFA835Commands GetHardwareCommand()
    {
        return mHeader;
    }

    public byte[] GetCommandPayload()
    {
        return mPayload;
    }

    #endregion
}
