using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Client side representation of the Profiles table entry in the database.
    /// Profiles consist of employee based permissions towards each task.
    /// </summary>
    [Serializable, DataContract]
    public class WcfProfile : ILoggable
    {
        /// <summary>
        /// The primary key to the Profiles table.
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// True if this profile cannot be altered and deleted, and the name cannot be changed. False if it can be changed.
        /// </summary>
        [DataMember]
        public bool Protected { get; set; }

        /// <summary>
        /// The human-readable name of the profile.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// True to delete it, false to update.
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public bool Delete { get; set; }

        /// <summary>
        /// For when the database wants to replace a locally deleted profile ID with this new ID.
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public int? ReplacementProfileId { get; set; }

        /// <summary>
        /// The permissions for the profile (i.e. what can members of this profile do in the software).
        /// </summary>
        [DataMember]
        public WcfPermission[] Permissions { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            // Permissions are not logged, only the profile's header fields.
            var info = new StringBuilder();
            info.Append($"{nameof(Id)} = {Id}; ");
            info.Append($"{nameof(Name)} = {Name}; ");
            info.Append($"{nameof(Protected)} = {Protected}; ");
            info.Append($"{nameof(Delete)} = {Delete}; ");
            if (ReplacementProfileId != null) info.Append($"{nameof(ReplacementProfileId)} = {ReplacementProfileId}; ");
            return info.ToString();
        }

        /// <summary>
        /// Evaluates to True if the PermissionStructs would result in the same permissions for users of the profile;
        /// does NOT match Ids.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool ProfilesMatch(WcfProfile other)
        {
            // Names are compared without regard to case, but the IDs are not compared, so two
            // different rows can match.
            if (
                string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)
                && Protected == other.Protected
                && Delete == other.Delete
                && ReplacementProfileId == other.ReplacementProfileId
                )
            {
                // if either permission array is null, the profiles do not match
                if (other.Permissions == null || Permissions == null) return false;

                // Find a match for each of our permissions in the incoming array
                foreach (WcfPermission perm in Permissions)
                {
                    // Our permissions are checked against the other profile, and then the other
                    // profile's permissions against ours. Throws if other is null.
                    WcfPermission match = other.Permissions.FirstOrDefault((p) => (p.Task == perm.Task));
                    if (match == null || match.Allowed != perm.Allowed) return false;
                    // if we get here, the permission we found matched
                }
                foreach (WcfPermission perm in other.Permissions)
                {
                    WcfPermission match = Permissions.FirstOrDefault((p) => (p.Task == perm.Task));
                    if (match == null || match.Allowed != perm.Allowed) return false;
                }
                return true;
            }
            else return false;
        }
    }
}
