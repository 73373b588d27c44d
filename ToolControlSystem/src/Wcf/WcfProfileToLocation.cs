using System;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Assigns a profile to an owner at a particular location.
    /// Contains the exact same information as the DbProfileToLocation entity class, which see.
    /// </summary>
    [Serializable, DataContract]
    public class WcfProfileToLocation : ILoggable
    {
        /// <summary>
        /// Owner (employee) whose profile is assigned at the location.
        /// </summary>
        [DataMember]
        public int OwnerID { get; set; }

        [DataMember]
        public int ProfileID { get; set; }

        [DataMember]
        public int LocationID { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            return $"{nameof(OwnerID)}: {OwnerID}, {nameof(ProfileID)}: {ProfileID}, {nameof(LocationID)}: {LocationID}; ";
        }
    }
}
