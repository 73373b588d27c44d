using System.Linq;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Update data transfer object for granting setting of user profiles. Intentionally requires the client to specify the
    /// profile id to avoid allowing a user to grant profiles intrinsically in a profile to some user whose profile does not
    /// allow them to grant the target user profiles.
    /// </summary>
    public class WcfProfilesGrantingUpdate : ILoggable
    {
        /// <summary>
        /// Public fields, and no DataContract attribute, so the serializer takes every public
        /// member.
        /// </summary>
        public int ProfileId;
        public WcfProfileGranting[] ProfilesGranted;

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            var info = new StringBuilder();
            info.Append($"{nameof(ProfileId)} = {ProfileId}; ");
            if (ProfilesGranted != null)
            {
                info.Append("ProfilesGranted: ");
                foreach (WcfProfileGranting pg in ProfilesGranted)
                {
                    // Only the target IDs are logged, since the granting ID should equal
                    // ProfileId.
                    info.Append($"{pg.TargetProfileId}; ");
                }
            }
            return info.ToString();
        }

        /// <summary>
        /// Replaces the granting profile id here and in every granted profile.
        /// </summary>
        /// <param name="profileId"></param>
        public void UpdateGrantingProfileId(int profileId)
        {
            // Keeps ProfileId and every GrantingProfileId in step, so no granted entry can name a
            // profile other than the one that is being updated.
            ProfileId = profileId;
            if (ProfilesGranted == null) return;
            foreach (WcfProfileGranting pg in ProfilesGranted)
            {
                pg.GrantingProfileId = profileId;
            }
        }
    }
}
