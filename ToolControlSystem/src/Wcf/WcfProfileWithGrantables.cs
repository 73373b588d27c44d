using System.Collections.Generic;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Container for a profile in Wcf format. Added for convenience, to be used instead of WcfProfile wherever
    /// list of grantable profiles is also transferred along with the profile data.
    /// </summary>
    public class WcfProfileWithGrantables : ILoggable
    {
        public WcfProfile Profile { get; set; }
        public List<WcfProfileGranting> GrantableProfiles { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            var info = new StringBuilder();
            // Throws when Profile or GrantableProfiles is null; both must be set before this is
            // logged.
            info.AppendLine($"{nameof(Profile)} = {Profile.LogInfo()}; ");
            info.AppendLine($"{nameof(GrantableProfiles)} = ");
            GrantableProfiles.ForEach((gp) => info.AppendLine(gp.LogInfo()));
            return info.ToString();
        }
    }
}
