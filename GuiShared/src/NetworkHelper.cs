using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Common;

namespace GuiShared
{
    /// <summary>
    /// Runs the device's network and clock commands (ip, iw, timedatectl) for logs and info
    /// screens. A command that is not installed gives a line saying so in place of its output.
    /// </summary>
    public static class NetworkHelper
    {
        private static readonly object sWirelessLock = new object();
        private static string sWirelessConfigCache;

        /// <summary>
        /// Returns what the command wrote, standard output then standard error.
        /// </summary>
        public static string ExecuteProcess(string fileName, string arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // Standard error is read alongside standard output so neither pipe can fill
                    // up and stall the command.
                    var error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output + error.Result;
                }
            }
            catch (Win32Exception e)
            {
                string message = $"{fileName} not available: {e.Message}";
                Log.Write(message);
                return message + Environment.NewLine;
            }
        }

        public static string GetTimeInfoOutput() => ExecuteProcess("timedatectl", "status");

        public static string GetIpConfigOutput() => ExecuteProcess("ip", "address show");

        /// <summary>
        /// The interfaces "iw dev" lists, each followed by its "iw dev NAME link" (network and
        /// signal). The text is kept and only read again when updateCache is set.
        /// </summary>
        public static string GetWirelessConfigOutput(bool updateCache = false)
        {
            lock (sWirelessLock)
            {
                if (updateCache || sWirelessConfigCache == null)
                {
                    var output = new StringBuilder(ExecuteProcess("iw", "dev"));
                    foreach (Match interfaceLine in Regex.Matches(output.ToString(), @"Interface\s+(\S+)"))
                    {
                        output.Append(ExecuteProcess("iw", $"dev {interfaceLine.Groups[1].Value} link"));
                    }
                    sWirelessConfigCache = output.ToString();
                }
                return sWirelessConfigCache;
            }
        }

        public static void LogSystemInfo()
        {
            Log.Write($"System info: {RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}, {Environment.ProcessorCount} processors{Environment.NewLine}" +
                      ExecuteProcess("free", "-m") + ExecuteProcess("df", "-h"));
        }

        public static string[] GetGen4WiredMacConfigOutput() => GetMacAddresses(name => name.StartsWith("eth") || name.StartsWith("en"));

        public static string[] GetGen4WirelessMacConfigOutput() => GetMacAddresses(name => name.StartsWith("wl"));

        /// <summary>
        /// "ip -o link show" gives one line per interface, such as
        /// "2: eth0: &lt;BROADCAST,...&gt; mtu 1500 ... link/ether b8:27:eb:12:34:56 brd ff:ff:ff:ff:ff:ff".
        /// </summary>
        private static string[] GetMacAddresses(Func<string, bool> isWantedInterface)
        {
            return ExecuteProcess("ip", "-o link show").Split('\n')
                .Select(line => Regex.Match(line, @"^\d+:\s+([^:@\s]+).*?link/ether\s+([0-9a-fA-F:]{17})"))
                .Where(m => m.Success && isWantedInterface(m.Groups[1].Value))
                .Select(m => m.Groups[2].Value)
                .ToArray();
        }

        /// <summary>
        /// True when the host name or address is this machine; a name that does not resolve is
        /// not local.
        /// </summary>
        public static bool IsLocalIpAddress(string host)
        {
            try
            {
                IPAddress[] hostAddresses = Dns.GetHostAddresses(host);
                IPAddress[] localAddresses = Dns.GetHostAddresses(Dns.GetHostName());
                return hostAddresses.Any(a => IPAddress.IsLoopback(a) || localAddresses.Contains(a));
            }
            catch (Exception e)
            {
                Log.Write($"Could not resolve {host}: {e.Message}");
                return false;
            }
        }
    }
}
