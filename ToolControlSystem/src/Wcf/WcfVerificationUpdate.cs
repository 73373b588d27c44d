using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Adds, changes or (Delete) removes a verification, with the masters that need it on issue
    /// and on return. A null id list is left as it is.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfVerificationUpdate : ILoggable
    {
        [DataMember]
        public WcfVerification Verification { get; set; }

        [DataMember]
        public bool Delete { get; set; }

        [DataMember]
        public int[] MasterToolIdsForIssue { get; set; }

        [DataMember]
        public int[] MasterToolIdsForReturn { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append("Verification = " + Verification?.LogInfo() + "; ");
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            if (MasterToolIdsForIssue != null)
            {
                sb.Append($"{nameof(MasterToolIdsForIssue)} = {string.Join(",", MasterToolIdsForIssue)}; ");
            }
            if (MasterToolIdsForReturn != null)
            {
                sb.Append($"{nameof(MasterToolIdsForReturn)} = {string.Join(",", MasterToolIdsForReturn)}; ");
            }
            return sb.ToString();
        }
    }
}
