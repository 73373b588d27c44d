using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [Serializable]
    public class WcfDeviceJoinServiceInfo
    {
        /// <summary>
        /// Contains last known information on where the Device is trying to connect, including the device token.
        /// </summary>
        [DataMember]
        public WcfBasicConnectionInfo ConnectionInfo { get; set; }

        [DataMember]
        public int JoiningEmployeeId { get; set; }

        [DataMember]
        public int JoiningLocationId { get; set; }

        [DataMember]
        public int JoiningToolId { get; set; }

        [DataMember]
        public string JoiningSerialNumber { get; set; }

        /// <summary>
        /// Indicates whether the device is available as a backup device. If it is, we'll prefer it over other
        /// backup devices that indicate false
        /// </summary>
        [DataMember]
        public bool BackupIsAvailable { get; set; }

        [DataMember]
        public string DeviceToken { get; set; }



        /// <summary>
        /// DeviceToken is never written to the log, and a null ConnectionInfo logs as blank. The
        /// newline splits connection details from the joining identity.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(ConnectionInfo)} = " + ConnectionInfo?.LogInfo() + "; ");
            sb.Append($"\n{nameof(JoiningEmployeeId)} = {JoiningEmployeeId}; ");
            sb.Append($"{nameof(JoiningLocationId)} = {JoiningLocationId}; ");
            sb.Append($"{nameof(JoiningToolId)} = {JoiningToolId}; ");
            sb.Append($"{nameof(JoiningSerialNumber)} = " + JoiningSerialNumber + "; ");
            sb.Append($"{nameof(BackupIsAvailable)} = {BackupIsAvailable}; ");
            return sb.ToString();
        }
    }
}
