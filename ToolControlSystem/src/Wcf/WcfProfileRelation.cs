using System;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Represents an allowance of a particular user to manage some other user by granting/revoking profiles.
    /// Client side representation of ProfilesToProfiles table entry in the database.
    /// </summary>
    [Serializable, DataContract]
    public class WcfProfileRelation : ILoggable, IEquatable<WcfProfileRelation>
    {
        /// <summary>
        /// The profile that the current user is.
        /// </summary>
        [DataMember]
        public int ProfileID { get; set; }

        /// <summary>
        /// The profile that the current user can manage.
        /// </summary>
        [DataMember]
        public int TargetID { get; set; }

        /// <summary>
        /// Equality is by value on both IDs. A null argument throws, and Equals(object) is not
        /// overridden, so it still uses reference equality.
        /// </summary>
        public bool Equals(WcfProfileRelation other)
        {
            return ProfileID == other.ProfileID && TargetID == other.TargetID;
        }
        public override int GetHashCode()
        {
            // Mixes the two IDs in order, so (1,2) and (2,1) hash differently. The multiplications
            // wrap around without overflow checks.
            int hash = unchecked((int)0x811c9dc5);   // Similar in spirit to fnv1a32 hash
            hash = (hash * 0x01000193) ^ ProfileID;
            hash = (hash * 0x01000193) ^ TargetID;
            return hash;
        }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            return $"{nameof(WcfProfileRelation)}: {ProfileID}, {TargetID}; ";
        }
    }
}
