using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// How users are authenticated, with the domains allowed for Windows logins. A change of mode
    /// carries the credentials of the employee making it (EmployeeId, EmployeeUserName, Login),
    /// which are checked against the new mode.
    /// </summary>
    [Serializable]
    [DataContract]
    public class AuthenticationParameters : ILoggable
    {
        [DataMember]
        public AuthenticationMode Mode { get; set; }

        [DataMember]
        public string[] UserDomains { get; set; }

        [DataMember]
        public int? EmployeeId { get; set; }

        [DataMember]
        public string EmployeeUserName { get; set; }

        /// <summary>
        /// The password of EmployeeUserName; never logged.
        /// </summary>
        [DataMember]
        [ExcludeFromStringCleanup]
        public string Login { get; set; }

        /// <summary>
        /// Skips the credential check; only for the service's own internal updates.
        /// </summary>
        [DataMember]
        public bool BypassLoginCheck { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Mode)} = {Mode}; ");
            if (UserDomains != null)
            {
                sb.Append($"{nameof(UserDomains)} = {string.Join(",", UserDomains)}; ");
            }
            sb.Append($"{nameof(EmployeeId)} = {EmployeeId}; ");
            sb.Append("EmployeeUserName = " + EmployeeUserName + "; ");
            return sb.ToString();
        }
    }
}
