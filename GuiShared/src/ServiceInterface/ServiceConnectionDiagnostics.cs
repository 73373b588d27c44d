using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using GuiShared.Diagnostics;
using ToolControlSystem.Enums;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Reachability checks against the service host. Each one finishes its monitor and returns
    /// whether the host answered.
    /// </summary>
    public static class ServiceConnectionDiagnostics
    {
        private const int DEFAULT_TIMEOUT_MILLISECONDS = 4000;

        public static bool PingTest(string hostName, DiagnosticTestMonitor monitor, int timeoutMillisecs = DEFAULT_TIMEOUT_MILLISECONDS)
        {
            try
            {
                using (var ping = new Ping())
                {
                    PingReply reply = ping.Send(hostName, timeoutMillisecs);
                    if (reply.Status == IPStatus.Success)
                    {
                        monitor.UpdateDetails($"{hostName} ({reply.Address}): {reply.RoundtripTime} ms");
                        monitor.Finish(ConditionCodes.Success);
                        return true;
                    }

                    monitor.Finish(reply.Status == IPStatus.TimedOut ? ConditionCodes.NetworkTimeOut : ConditionCodes.CannotReachHost,
                        $"{hostName}: {reply.Status}");
                }
            }
            catch (Exception e)
            {
                // A name that does not resolve, or no ping facility on this machine.
                monitor.Finish(ConditionCodes.CannotReachHost, $"{hostName}: {e.GetBaseException().Message}");
            }

            return false;
        }

        public static bool TcpPingTest(string hostName, int port, DiagnosticTestMonitor monitor, int timeoutMillisecs = DEFAULT_TIMEOUT_MILLISECONDS)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // The connect is waited on with a timeout, so a host that never answers does
                    // not hold the caller for the socket's own (much longer) timeout.
                    if (client.ConnectAsync(hostName, port).Wait(timeoutMillisecs) && client.Connected)
                    {
                        monitor.UpdateDetails($"{hostName}:{port}");
                        monitor.Finish(ConditionCodes.Success);
                        return true;
                    }

                    monitor.Finish(ConditionCodes.NetworkTimeOut, $"{hostName}:{port}");
                }
            }
            catch (Exception e)
            {
                monitor.Finish(ConditionCodes.CannotReachHost, $"{hostName}:{port}: {e.GetBaseException().Message}");
            }

            return false;
        }
    }
}
