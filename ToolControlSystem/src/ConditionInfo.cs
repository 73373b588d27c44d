/*
 * Describes an error or status as a condition code, a location code and optional detail text. It
 * is serializable as a data contract and formats itself for developer logs and short display.
 */
using ToolControlSystem.Enums;
using System.Runtime.Serialization;

namespace ToolControlSystem
{
    [DataContract]
    public class ConditionInfo
    {
        [DataMember]
        public ConditionCodes Condition { get; set; }

        [DataMember]
        public ConditionLocations Location { get; set; }

        [DataMember]
        public string Details { get; set; }

        public string DevInfo()
        {
            int condition = (int)Condition;

            if (condition != 0)
            {
                // For a nonzero condition, the output reads like "<localized Error> 7-3: Name @
                // Location", with Details on a new line when present.
                return $"{LocalizedText.GUIStrings.Error} {condition}-{(int)Location}: {Condition} @ {Location}{(Details != null ? "\n" + Details : "")}";
            }

            return $"{Condition} @ {Location}";
        }

        public string ShortDisplay
        {
            get
            {
                // Numeric codes followed by the condition name. For example, condition 7 at
                // location 3 gives "(7-3) Name".
                return $"({(int)Condition}-{(int)Location}) {Condition}";
            }
        }


        public ConditionInfo(ConditionCodes condition, ConditionLocations location, string details = null)
        {
            Condition = condition;
            Location = location;
            Details = details;
        }
        
        /// <summary>
        /// Leaves Condition and Location at their enum defaults and Details null.
        /// </summary>
        public ConditionInfo() { }

        public override string ToString()
        {
            return DevInfo();
        }
    }
}
