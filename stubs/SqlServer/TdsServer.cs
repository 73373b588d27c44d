// SQL Server stand-in (see Program.cs): listens on 127.0.0.1 and runs each client connection on its own thread.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private readonly TcpListener listener;
        private readonly string folder;

        public TdsServer(int port, string folder)
        {
            // Binds to the loopback address only, whereas SQL Server can listen on any configured
            // interface.
            listener = new TcpListener(IPAddress.Loopback, port);
            this.folder = folder;
        }

        public void Run()
        {
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, databases in {folder}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                var connection = new TdsConnection(client, folder);
                new Thread(connection.Run) { IsBackground = true, Name = "TDS connection" }.Start();
            }
        }
    }
}
