using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The service access code of the devices and how wrong entries lock it out. Access holds the
    /// salted hash of the code, never the code itself.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DeviceServiceLockoutParameters : ILoggable
    {
        [DataMember]
        [ExcludeFromStringCleanup]
        public string Access { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public int AllowedAttempts { get; set; }

        /// <summary>
        /// Minutes the service access stays locked after too many wrong entries.
        /// </summary>
        [DataMember]
        public int LockoutDuration { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Enabled)} = {Enabled}; ");
            sb.Append($"{nameof(AllowedAttempts)} = {AllowedAttempts}; ");
            sb.Append($"{nameof(LockoutDuration)} = {LockoutDuration}; ");
            return sb.ToString();
        }
    }
}
