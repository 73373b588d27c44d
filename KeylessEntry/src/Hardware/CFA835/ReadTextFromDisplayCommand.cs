/*
 * Reads a run of characters back from the display at a given column and row. The request carries
 * column, row and length. The reply's characters are copied into a buffer sized to the requested
 * length, and Finished hands the result and that buffer to the caller's callback.
 */
using Common;
using GuiShared.Device.Hardware;
using System;

namespace KeylessEntry.Hardware.CFA835
{
    internal class ReadTextFromDisplayCommand : AbstractCfa835Command
    {
        private readonly Action<CommandResults, byte[]> mResultsCallback;
        /// <summary>
        /// Allocated at the requested size and left all zero when the reply fails validation. The
        /// callback still receives it.
        /// </summary>
        private readonly byte[] mResponse;

        internal ReadTextFromDisplayCommand(byte columnIndex, byte rowIndex, byte size,
            Action<CommandResults, byte[]> callback = null) :
            base(CFA835Commands.ReadTextFromDisplay, 3, null)
        {
            if(columnIndex > MAX_COL_INDEX || rowIndex > MAX_ROW_INDEX || size > MAX_ROW_LENGTH)
            {
                throw new ArgumentException($"invalid args: c:{columnIndex}, r:{rowIndex}, s:{size} must be < {MAX_ROW_LENGTH}, < {ROW_COUNT}, <= {MAX_ROW_LENGTH}");
            }
            mResultsCallback = callback;
            mPayload[2] = columnIndex;
            mPayload[3] = rowIndex;
            mPayload[4] = size;

            mResponse = new byte[size];
        }

        public override bool ProcessResponse(byte[] responsePayload)
        {
            if (base.ProcessResponse(responsePayload))
            {
                // Packet
                // 0: Command Number
                // 1: Character length of data addressed
                // 2-2 + length: ASCII encoded, contiguous characters.
                if (mResult == CommandResults.Ok)
                {
                    // The reply must echo the requested length in byte 1 and total that length
                    // plus 4 bytes. For a size of 5, the payload must be 9 bytes and bytes 2 to 6
                    // are copied.
                    if (responsePayload.Length > 1 && responsePayload[1] == mResponse.Length &&
                        responsePayload.Length == mResponse.Length + 2 + 2)
                    {
                        for (int i = 0; i < mResponse.Length; i++)
                        {
                            mResponse[i] = responsePayload[i + 2];
                        }
                    }
                    else
                    {
                        mResult = CommandResults.InvalidResponse;
                    }
                }

                // True means the reply was accepted as belonging to this command, even when its
                // content was marked InvalidResponse.
                return true;
            }

            return false;
        }

        public override void Finished()
        {
            mResultsCallback?.Invoke(mResult, mResponse);
        }
    }
}
