using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Client-side class to hold the expected signature for a pocket in whatever state of learn/recognize the pocket is in.
    /// </summary>
    [Serializable, DataContract]
    public class WcfPocketSignature : ILoggable
    {
        /// <summary>
        /// The ID of the pocket that is associated with this signature.
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public int PocketID { get; set; }

        /// <summary>
        /// When this signature was trained.
        /// </summary>
        [DataMember]
        public DateTime TimeUpdated { get; set; }

        /// <summary>
        /// The perspective that the signature was made from.
        /// </summary>
        [DataMember]
        public PocketTrainingTypes TrainingType { get; set; }

        /// <summary>
        /// The serialized signature.
        /// </summary>
        [DataMember]
        public string Signature { get; set; }

        /// <summary>
        /// Meaning depends on the use for the signature (would be different for different kinds of detectors).
        /// </summary>
        [DataMember]
        public string Constants { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            // Signature and Constants are logged in full, so a long serialized signature makes a
            // long log line.
            var info = new StringBuilder();
            info.Append($"{nameof(PocketID)} = {PocketID}; ");
            // The time is converted to local time and written to the minute, so entries made
            // within the same minute look the same. If the Kind is Unspecified, ToLocalTime treats
            // the value as UTC.
            info.Append($"TimeUpdated = {TimeUpdated.ToLocalTime():yyyy/MM/dd HH:mm} (local); ");
            info.Append($"{nameof(TrainingType)} = {TrainingType}; ");
            info.Append($"{nameof(Signature)} = {Signature}; ");
            info.Append($"{nameof(Constants)} = {Constants}; ");
            return info.ToString();
        }
    }
}
