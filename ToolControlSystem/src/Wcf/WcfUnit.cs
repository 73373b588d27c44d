using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A unit that tool quantities are counted in (a row of the Units table), named by a custom
    /// text. Delete removes it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfUnit : ILoggable, I_IdObject
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public WcfCustomText CustomText { get; set; }

        /// <summary>
        /// Quantities in this unit may have decimals.
        /// </summary>
        [DataMember]
        public bool AllowDecimals { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public bool Delete { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            if (CustomText != null)
            {
                sb.Append("CustomText = " + CustomText.LogInfo() + "; ");
            }
            sb.Append($"{nameof(AllowDecimals)} = {AllowDecimals}; ");
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            return sb.ToString();
        }
    }
}
