using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Data transfer object for Pocket and associated data.
    /// </summary>
    [DataContract]
    public class WcfPocketSyncData
    {
        /// <summary>
        /// Null when the sync carries no pocket; LogInfo allows for this.
        /// </summary>
        [DataMember]
        public WcfPocket Pocket { get; set; }

        /// <summary>
        /// Null when the sync carries no ROI; LogInfo allows for this.
        /// </summary>
        [DataMember]
        public WcfRoi Roi { get; set; }

        /// <summary>
        /// ID of a pocket that's supposed to be updated on the server.
        /// </summary>
        [DataMember]
        public int LocalPocketID { get; set; }

        /// <summary>
        /// Id of the ROI that's supposed to be updated.
        /// </summary>
        [DataMember]
        public int LocalRoiID { get; set; }

        /// <summary>
        /// Id of the tool that's supposed to be updated.
        /// </summary>
        [DataMember]
        public int LocalToolID { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            var info = new StringBuilder();
            // The ?. operator lets a missing Pocket or Roi log as an empty value instead of
            // throwing. Each entry goes on its own line.
            info.AppendLine($"{nameof(Pocket)} (LocalID {LocalPocketID}) = {Pocket?.LogInfo()}; ");
            info.AppendLine($"{nameof(Roi)} (LocalID {LocalRoiID}) = {Roi?.LogInfo()}; ");
            info.AppendLine($"{nameof(LocalToolID)} {LocalToolID}; ");
            return info.ToString();
        }
    }
}
