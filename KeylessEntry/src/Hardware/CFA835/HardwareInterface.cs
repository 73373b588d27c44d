using System;
using GuiShared.Device.Hardware;
using ToolControlSystem.Enums;

namespace KeylessEntry.Hardware.CFA835;

/// <summary>
/// Serial link to the display. Packets are [type|command, data length, data..., CRC low, CRC high];
/// the CRC is CRC-16/CCITT (reflected polynomial 0x8408, seed 0xFFFF, complemented) over the
/// bytes before it. Received packets are passed on whole, CRC included.
/// </summary>
internal class HardwareInterface : AbstractSerialPortHardware<CFA835Commands>
{
    private const int BAUD_RATE = 115200;
    private const int MAX_DATA_LENGTH = 124;

    public HardwareInterface(string port)
        : base(BAUD_RATE, port, "LCD Screen", ConditionLocations.LCD_DISPLAY_CONVEYOR_INIT_PORT_NOT_FOUND_FAILURE)
    {
    }

    public override void CommandSend(CFA835Commands command, byte[] data)
    {
        // The command classes leave the two CRC bytes at the end of the payload for this layer.
        ushort crc = Crc(data, data.Length - 2);
        data[data.Length - 2] = (byte)crc;
        data[data.Length - 1] = (byte)(crc >> 8);
        base.CommandSend(command, data);
    }

    protected override void SearchCircularBufferForValidPackets()
    {
        while (mBufferedBytes >= AbstractCfa835Command.MINIMUM_PACKET_SIZE)
        {
            int dataLength = mReadBuffer[(mGetIndex + 1) & CBUFF_INDEX_MASK];
            if (dataLength > MAX_DATA_LENGTH)
            {
                DropBytes(1);
                continue;
            }

            int packetLength = dataLength + AbstractCfa835Command.MINIMUM_PACKET_SIZE;
            if (mBufferedBytes < packetLength)
            {
                // wait for the rest of the packet
                return;
            }

            var packet = new byte[packetLength];
            for (int i = 0; i < packetLength; i++)
            {
                packet[i] = mReadBuffer[(mGetIndex + i) & CBUFF_INDEX_MASK];
            }

            ushort crc = Crc(packet, packetLength - 2);
            if (packet[packetLength - 2] != (byte)crc || packet[packetLength - 1] != (byte)(crc >> 8))
            {
                // not a packet start, resynchronize one byte further on
                DropBytes(1);
                continue;
            }

            DropBytes(packetLength);
            BroadCastReceivedPacket((CFA835Commands)packet[0], packet);
        }
    }

    private void DropBytes(int count)
    {
        mGetIndex = (mGetIndex + count) & CBUFF_INDEX_MASK;
        mBufferedBytes -= count;
    }

    private static ushort Crc(byte[] bytes, int length)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= bytes[i];
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
            }
        }

        return (ushort)~crc;
    }
}
