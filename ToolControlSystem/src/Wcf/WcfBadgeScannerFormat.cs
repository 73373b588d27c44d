/*
 * Carries badge-scanner format settings: the configuration file's time stamp and a
 * string-formatting switch. Active marks whether the settings were actually supplied. LogInfo
 * prints the details only when the settings are active.
 */
using System;
using System.Text;
using Common;
using ToolControlSystem.Interfaces;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [Serializable]
    public class WcfBadgeScannerFormat : ILoggable
    {
        /// <summary>
        /// Both arguments must have values for the format to be active. If either is null, both
        /// fields reset to DateTime.MinValue and false, and Active is false, so a half-specified
        /// input is discarded.
        /// </summary>
        public WcfBadgeScannerFormat(DateTime? configFileTimeStamp, Boolean? useStringFormatting)
        {
            if (configFileTimeStamp.HasValue && useStringFormatting.HasValue)
            {
                // The time stamp passes through TrimToSeconds before it is stored.
                this.ConfigFileTimeStamp = configFileTimeStamp.Value.TrimToSeconds();
                this.UseStringFormatting = useStringFormatting.Value;
                this.Active = true;
            }
            else
            {
                this.ConfigFileTimeStamp = DateTime.MinValue;
                this.UseStringFormatting = false;
                this.Active = false;
            }
        }

        private WcfBadgeScannerFormat()
        {

        }

        [DataMember]
        public DateTime ConfigFileTimeStamp { get; set; }

        [DataMember]
        public Boolean UseStringFormatting { get; set; }

        [ExcludeFromMatchTest]
        [ExcludeFromUpdateTest]
        [DataMember]
        public Boolean Active { get; set; }

        /// <summary>
        /// Logs only Active when it is false. When active, it adds the time stamp in "MM/dd/yyyy
        /// hh:mm" form together with its Ticks, which give the exact stored value, followed by
        /// UseStringFormatting.
        /// </summary>
        public String LogInfo()
        {
            var strBuilder = new StringBuilder();
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.Active), this.Active));
            if (this.Active)
            {
                strBuilder.Append(String.Format("{0} = {1:MM/dd/yyyy hh:mm} (ticks: {2}); ", nameof(this.ConfigFileTimeStamp), this.ConfigFileTimeStamp, this.ConfigFileTimeStamp.Ticks));
                strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.UseStringFormatting), this.UseStringFormatting));
            }
            return strBuilder.ToString();
        }
    }
}
