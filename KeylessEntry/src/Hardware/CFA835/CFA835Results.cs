/*
 * Packet kinds, each differing only in a byte's top two bits.
 */
namespace KeylessEntry.Hardware.CFA835;

internal enum CFA835Results
{
    Command = 0,
    Response = 0x40,
    Report = 0x80,
    ErrorResponse = 0xC0
}
