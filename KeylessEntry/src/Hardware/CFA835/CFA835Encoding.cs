/*
 * Text encoding for the display that turns each character into exactly one byte and each byte back
 * into one character, so every count equals the input count. One symbol table serves both
 * directions through an inverted copy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace KeylessEntry.Hardware.CFA835;

/// <summary>
/// One byte per character in the module's font: printable ASCII as is, the arrows and triangles
/// the menus use at the module's symbol codes, the lock icon at custom glyph 0, anything else '?'.
/// </summary>
internal class CFA835Encoding : Encoding
{
    private const byte UNKNOWN_CHARACTER = (byte)'?';

    private static readonly Dictionary<char, byte> sSymbols = new Dictionary<char, byte>
    {
        { (char)0xE164, KeylessEntryLcdManager.LockIconByte },
        { '\u25B6', 0x10 }, // ▶
        { '\u25C0', 0x11 }, // ◀
        { '\u2191', 0x18 }, // ↑
        { '\u2193', 0x19 }, // ↓
        { '\u2192', 0x1A }, // →
        { '\u2190', 0x1B }, // ←
    };

    /// <summary>
    /// Reverse lookup built from sSymbols; its byte values must stay distinct, or ToDictionary
    /// throws when the type initializes.
    /// </summary>
    private static readonly Dictionary<byte, char> sSymbolChars = sSymbols.ToDictionary(s => s.Value, s => s.Key);

    public override int GetByteCount(char[] chars, int index, int count) => count;

    public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
    {
        for (int i = 0; i < charCount; i++)
        {
            char c = chars[charIndex + i];
            bytes[byteIndex + i] = c >= ' ' && c <= '~' ? (byte)c : sSymbols.TryGetValue(c, out var code) ? code : UNKNOWN_CHARACTER;
        }

        return charCount;
    }

    public override int GetCharCount(byte[] bytes, int index, int count) => count;

    public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
    {
        for (int i = 0; i < byteCount; i++)
        {
            byte b = bytes[byteIndex + i];
            // Decoding mirrors GetBytes, but an unmapped character has already become '?', so
            // decoding cannot restore it.
            chars[charIndex + i] = b >= ' ' && b <= '~' ? (char)b : sSymbolChars.TryGetValue(b, out var c) ? c : '?';
        }

        return byteCount;
    }

    public override int GetMaxByteCount(int charCount) => charCount;

    public override int GetMaxCharCount(int byteCount) => byteCount;
}
