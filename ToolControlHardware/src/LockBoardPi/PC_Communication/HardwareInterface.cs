/*
 * Sets up the PC link as a listening server socket on port 50000 on all local addresses, with a 64
 * KiB receive buffer.
 */
using ToolControlHardware.Communication.Sockets;

namespace ToolControlHardware.LockBoardPi.PC_Communication
{
    public class HardwareInterface : HardwareSocketInterface
    {
        public HardwareInterface()
        {
            AtSocketCreated(new HardwareSocket(
                  identity: "PC",
                  IpAddress: "0.0.0.0",
                  port: 50000,
                  receiveBufferSize: 65536,
                  isServer: true));
        }

        public override void StartConnecting()
        {
            // The call is skipped while connected, so a repeated request does not restart a live
            // link.
            if (!Connected)
            {
                mHardwareSocket.StartConnecting();
            }
        }
    }
}
