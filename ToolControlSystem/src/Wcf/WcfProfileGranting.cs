using System;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Represents an allowance of a particular profile to manage some other profile.
    /// </summary>
    [Serializable, DataContract]
    public class WcfProfileGranting : ILoggable
    {
        /// <summary>
        /// The profile that the current user is a member of.
        /// </summary>
        [DataMember]
        public int GrantingProfileId { get; set; }

        /// <summary>
        /// The profile that the current user can add and remove users from.
        /// </summary>
        [DataMember]
        public int TargetProfileId { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            // Logs only the two IDs, granting profile first and then target profile.
            return $"{nameof(WcfProfileGranting)}: {GrantingProfileId}, {TargetProfileId}; ";
        }
    }
}
