/*
 * Carries the outgoing mail server settings between client and service, and renders them for logs.
 * It can be serialized by the BinaryFormatter through [Serializable] and as a WCF data contract,
 * where only the [DataMember] properties travel.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The mail server the service sends reports and notifications through. The password is never
    /// carried here.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SmtpParameters : ILoggable
    {
        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public int HostPort { get; set; }

        [DataMember]
        public bool UseSsl { get; set; }

        [DataMember]
        public string FromName { get; set; }

        [DataMember]
        public string FromAddress { get; set; }

        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// Writes all six properties as name = value pairs separated by semicolons; a null string
        /// shows as an empty value.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append("HostName = " + HostName + "; ");
            sb.Append($"{nameof(HostPort)} = {HostPort}; ");
            sb.Append($"{nameof(UseSsl)} = {UseSsl}; ");
            sb.Append("FromName = " + FromName + "; ");
            sb.Append("FromAddress = " + FromAddress + "; ");
            sb.Append("UserName = " + UserName + "; ");
            return sb.ToString();
        }
    }
}
