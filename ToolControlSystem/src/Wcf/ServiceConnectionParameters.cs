/*
 * Holds the host, port, transport choice and optional HTTPS endpoint paths used to reach the
 * service. It validates them and turns them into a URI. Each instance check delegates to a public
 * static counterpart that can also be called on raw values, and IsValid requires all three checks
 * to pass. GetUri builds an https address with a service or streaming path when UseHttps is set,
 * and otherwise a net.tcp address with no path.
 */
using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    public class ServiceConnectionParameters
    {
        public const string LocalhostStr = "localhost";

        public ServiceConnectionParameters(string computerName, int port, bool useHttps, string httpsServicePath, string httpsStreamingPath)
        {
            ComputerName = computerName;
            Port = port;
            UseHttps = useHttps;
            HttpsServicePath = httpsServicePath;
            HttpsStreamingPath = httpsStreamingPath;
        }

        public ServiceConnectionParameters()
        { }

        [DataMember]
        public string ComputerName { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public bool UseHttps { get; set; }

        [DataMember]
        public string HttpsServicePath { get; set; }

        [DataMember]
        public string HttpsStreamingPath { get; set; }

        public bool IsValid() => IsComputerNameValid()
            && IsPortValid()
            && AreHttpsPathsValid();

        public bool IsComputerNameValid() => ComputerNameValidator(ComputerName);

        /// <summary>
        /// Needs a non-blank string that Uri accepts as relative or absolute, so a bare host name
        /// such as localhost passes.
        /// </summary>
        public static bool ComputerNameValidator(string computerName)
            => !string.IsNullOrWhiteSpace(computerName)
            && Uri.IsWellFormedUriString(computerName, UriKind.RelativeOrAbsolute);

        public bool IsPortValid() => PortValidator(Port);

        /// <summary>
        /// Accepts 1 through 65535, the range of TCP ports; 0 and the -1 left by ClearValues fail.
        /// </summary>
        public static bool PortValidator(int port) => port > 0 && port <= 65535;

        /// <summary>
        /// Text that does not parse as an int, including null, fails.
        /// </summary>
        public static bool PortValidator(string portString) => int.TryParse(portString, out var port) && PortValidator(port);

        public bool AreHttpsPathsValid() => HttpsPathsValidator(HttpsServicePath, HttpsStreamingPath);

        /// <summary>
        /// Both paths must be valid and must differ, unless the service path is null. So two nulls
        /// pass, but two empty strings fail, because empty is not null and equals itself.
        /// </summary>
        public static bool HttpsPathsValidator(string httpsServicePath, string httpsStreamingPath)
            => HttpsPathValidator(httpsServicePath)
            && HttpsPathValidator(httpsStreamingPath)
            && (httpsServicePath == null || httpsServicePath != httpsStreamingPath);

        /// <summary>
        /// Null or empty is accepted. Any other path must not be blank, must have no leading or
        /// trailing whitespace, and must be a well-formed URI string.
        /// </summary>
        public static bool HttpsPathValidator(string httpsPath)
            => string.IsNullOrEmpty(httpsPath)
            || (!string.IsNullOrWhiteSpace(httpsPath)
            && httpsPath.Trim().Length == httpsPath.Length
            && Uri.IsWellFormedUriString(httpsPath, UriKind.RelativeOrAbsolute));

        public bool IsEquivalentTo(ServiceConnectionParameters equivalentCandidate)
        {
            // Strings are compared with ==, so the match is ordinal and case-sensitive: a host
            // written LOCALHOST is not equivalent to localhost.
            return equivalentCandidate.ComputerName == ComputerName
                && equivalentCandidate.Port == Port
                && equivalentCandidate.UseHttps == UseHttps
                && equivalentCandidate.HttpsServicePath == HttpsServicePath
                && equivalentCandidate.HttpsStreamingPath == HttpsStreamingPath;
        }

        public virtual ServiceConnectionParameters Clone() => new ServiceConnectionParameters(ComputerName, Port, UseHttps, HttpsServicePath, HttpsStreamingPath);

        public void ClearValues()
        {
            ComputerName = null;
            // Port -1 fails PortValidator, so cleared parameters are never valid.
            Port = -1;
            UseHttps = false;
            HttpsServicePath = null;
            HttpsStreamingPath = null;
        }

        /// <summary>
        /// Example: UseHttps true, host svc, port 8443, both paths null, isStreaming false and
        /// isNET true give scheme https, host svc, port 8443 and path IDeviceService_NET. With
        /// UseHttps false the scheme is net.tcp with no path, and isNET has no effect. portOverride
        /// replaces Port only in the built URI.
        /// </summary>
        public Uri GetUri(bool isStreaming, bool isNET = false, int? portOverride = null)
        {
            string path = null;

            if (UseHttps)
            {
                if (isStreaming)
                {
                    // Only null falls back to the default name; an empty path stays empty.
                    path = HttpsStreamingPath ?? "IFileStreamService";
                }
                else
                {
                    path = HttpsServicePath ?? "IDeviceService";
                }

                if (isNET)
                {
                    path += "_NET";
                }
            }

            return new UriBuilder(UseHttps ? "https" : "net.tcp", ComputerName, portOverride ?? Port, path).Uri;
        }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public string DisplayDetails
        {
            get
            {
                // For net.tcp both calls would give the same pathless URI, so only one line is
                // shown; HTTPS shows the service and streaming URIs on separate lines.
                return UseHttps
                    ? $"{GetUri(false)}{Environment.NewLine}{GetUri(true)}"
                    : $"{GetUri(false)}";
            }
        }

        public virtual string LogInfo()
        {
            var info = new System.Text.StringBuilder();
            info.Append($"{nameof(ComputerName)}: {ComputerName}; ");
            info.Append($"{nameof(Port)}: {Port}; ");
            info.Append($"{nameof(UseHttps)}: {UseHttps}; ");

            // Path entries are left out only when null, so an empty path still appears.
            if (HttpsServicePath != null)
            {
                info.Append($"{nameof(HttpsServicePath)}: {HttpsServicePath}; ");
            }

            if (HttpsStreamingPath != null)
            {
                info.Append($"{nameof(HttpsStreamingPath)}: {HttpsStreamingPath}; ");
            }
            return info.ToString();
        }
    }
}
