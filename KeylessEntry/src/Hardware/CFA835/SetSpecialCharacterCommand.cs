/*
 * Uploads an 8-byte bitmap into custom character slot 0–7. The payload has 9 bytes: the slot index
 * followed by the bitmap rows. It can optionally invert the image before sending.
 */
using GuiShared.Device.Hardware;
using System;

namespace KeylessEntry.Hardware.CFA835
{
    internal class SetSpecialCharacterCommand : AbstractCfa835Command
    {
        private const int MAX_CHAR_INDEX = 7;
        private const int MIN_CHAR_INDEX = 0;
        private const int CHAR_BITMAP_LENGTH_BYTES = 8;
        internal SetSpecialCharacterCommand(byte characterIndex, byte[] charBitmap, Action<CommandResults> callback = null, bool convertToNegativeImage = false) : 
            base(CFA835Commands.SpecialCharBitmaps, 9, callback)
        {
            if(characterIndex > MAX_CHAR_INDEX || characterIndex < MIN_CHAR_INDEX)
            {
                throw new ArgumentOutOfRangeException(nameof(characterIndex), characterIndex, $"valid range {MIN_CHAR_INDEX}: {MAX_CHAR_INDEX}");
            }
            // Null and wrong-length bitmaps share one ArgumentException. The null-conditional in
            // the message keeps the null case from throwing while the message is built.
            if(charBitmap is null || charBitmap.Length !=CHAR_BITMAP_LENGTH_BYTES)
            {
                throw new ArgumentException($"{nameof(charBitmap)} length {charBitmap?.Length} is not required value {CHAR_BITMAP_LENGTH_BYTES}");
            }

            mPayload[2] = characterIndex;

            Array.Copy(charBitmap, 0, mPayload, 3, CHAR_BITMAP_LENGTH_BYTES);
            if(convertToNegativeImage)
            {
                for(int i = 0; i < CHAR_BITMAP_LENGTH_BYTES; i++)
                {
                    // Only the low six bits of each row are flipped. For example, 0x0A becomes
                    // 0x35. Index 2 + i + 1 addresses the same bytes the copy above wrote.
                    mPayload[2 + i + 1] ^= 0x3F;
                }
                
            }
        }
    }
}
