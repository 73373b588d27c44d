/*
 * Writes already-encoded text bytes at a column and row. The start position and the text length
 * are checked so the text fits on one display row.
 */
using Common;
using GuiShared.Device.Hardware;
using System;

namespace KeylessEntry.Hardware.CFA835
{
    internal class SetDisplayTextCommand : AbstractCfa835Command
    {
        internal SetDisplayTextCommand(int xOffset, int yOffset, byte[] text, Action<CommandResults> callback = null) :
            base(CFA835Commands.WriteTextToDisplay, 2 + (text != null ? text.Length : 0),  callback)
        {
            if (xOffset < 0 || xOffset > MAX_COL_INDEX)
            {
                throw new ArgumentOutOfRangeException(nameof(xOffset), xOffset, $"valid range 0:{MAX_COL_INDEX}");
            }

            if (yOffset < 0 || yOffset > MAX_ROW_INDEX)
            {
                throw new ArgumentOutOfRangeException(nameof(yOffset), yOffset, $"valid range 0:{MAX_ROW_INDEX}");
            }

            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }
            
            if(text.Length == 0)
            {
                throw new ArgumentException($"zero length text provided");
            }

            // The text must end within the row. For example, at xOffset 3 the text may be at most
            // MAX_ROW_LENGTH - 3 bytes.
            if (xOffset + text.Length > MAX_ROW_LENGTH)
            {
                throw new ArgumentException($"specified text plus offset exceeds line length {MAX_ROW_LENGTH}");
            }
            //Offset     Length    Description
            //    0          1     CommandNumber
            mPayload[2] = (byte)xOffset;         //    1          1     CursorX
            mPayload[3] = (byte)yOffset;         //    2          1     CursorY

            //    3          Vary  Text
            Array.Copy(text, 0, mPayload, 4, text.Length);
        }
    }
}
