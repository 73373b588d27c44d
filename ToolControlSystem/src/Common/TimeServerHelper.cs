/*
 * Queries an NTP server over UDP for its current time and returns it as local time. It returns
 * null when the host lookup fails with the handled error code or when any later socket call fails.
 * Other failures are logged and rethrown as ToolControlException.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace Common
{
    public static class TimeServerHelper
    {
        public static DateTime? GetTimeServerTime(string url)
        {
            try
            {
                var ntpData = new byte[48];
                ntpData[0] = 0x1B; //LeapIndicator = 0 (no warning), VersionNum = 3 (IPv4 only), Mode = 3 (Client Mode)

                IPAddress[] addresses;
                try
                {
                    // Only IPv4 addresses are kept, because the socket below is IPv4. If the list
                    // is empty, addresses[0] throws and the outer catch wraps the error.
                    addresses = Dns.GetHostEntry(url).AddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToArray();
                }
                catch (SocketException socketEx)
                {
                    if (socketEx.ErrorCode == 11001)
                    {
                        Log.Write("Unreachable time server");
                        return null;
                    }

                    Log.Write(socketEx);
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.UnknownSocketError, ConditionLocations.TimeServerHelper_GetTimeServerTime, socketEx.Message));
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.UnhandledException, ConditionLocations.TimeServerHelper_GetTimeServerTime, ex.Message));
                }

                // Port 123 is the standard NTP port.
                var ep = new IPEndPoint(addresses[0], 123);

                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Connect(ep);
                    // A reply that doesn't arrive within 3 seconds raises SocketException, which
                    // the outer catch turns into null.
                    socket.ReceiveTimeout = 3000;
                    socket.Send(ntpData);
                    socket.Receive(ntpData);
                    socket.Close();
                }

                // Offset of the server's transmit timestamp in the 48-byte NTP packet. It holds 32
                // bits of seconds since 1900 followed by 32 bits of binary fraction.
                const byte serverReplyTime = 40;

                ulong intPart = BitConverter.ToUInt32(ntpData, serverReplyTime);
                ulong fractPart = BitConverter.ToUInt32(ntpData, serverReplyTime + 4);

                // BitConverter reads in the machine's byte order, little-endian on typical
                // platforms, while NTP fields are big-endian, so each word is byte-reversed.
                intPart = SwapEndianness(intPart);
                fractPart = SwapEndianness(fractPart);

                // The fraction is scaled by 1000 / 2^32. For example, fractPart 0x80000000 adds
                // 500 ms.
                var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);

                var networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds((long)milliseconds);
                return networkDateTime.ToLocalTime();
            }
            catch (SocketException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw new ToolControlException(new ConditionInfo(ConditionCodes.UnhandledException, ConditionLocations.TimeServerHelper_GetTimeServerTime));
            }
        }

        /// <summary>
        /// Reverses the byte order of the low 32 bits. For example, 0x11223344 becomes 0x44332211.
        /// </summary>
        private static uint SwapEndianness(ulong x)
        {
            return (uint)(((x & 0x000000ff) << 24) + ((x & 0x0000ff00) << 8) + ((x & 0x00ff0000) >> 8) + ((x & 0xff000000) >> 24));
        }
    }
}
