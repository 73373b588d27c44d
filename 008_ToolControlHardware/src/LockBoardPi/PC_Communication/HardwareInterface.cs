using ToolControlHardware.Communication.Sockets;

namespace ToolControlHardware.LockBoardPi.PC_Communication
{
    /// <summary>
    /// Listens as a server on all interfaces at port 50000 for the PC link.
    /// </summary>
    public class HardwareInterface : HardwareSocketInterface
    {
        public HardwareInterface()
        {
            AtSocketCreated(new HardwareSocket(
                  nickName: "PC",
                  ipAddress: "0.0.0.0",
                  ipPort: 50000,
                  bufferSize: 65536,
                  isServer: true));
        }

        public override void StartConnecting()
        {
            // Avoids restarting the listener while a PC is connected.
            if (!Connected)
            {
                mHardwareSocket.StartConnecting();
            }
        }
    }
}
