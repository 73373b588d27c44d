/*
 * Holds a default-tool record that ties a part number and an issue behavior to a default master
 * id, and finds one in a list by those two keys. The public constructor sets all five fields, and
 * LogInfo writes them as name = value pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    [Serializable]
	[KnownType(typeof(WcfNewToolMasterInfo))]
	[DataContract]
	public class WcfDefaultTool: I_IdObject, ILoggable
	{
        [ExcludeFromUpdateTest]
		[DataMember]
		public int Id { get; set; }

        [DataMember]
		public string PartNumber { get; set; }
        [DataMember]
        public string Description { get; set; }
        [IsDbForeignKey]
        [DataMember]
		public int MasterIdDefault { get; set; }
        [DataMember]
        public IssueBehavior IssueBehavior { get; set; }

        /// <summary>
        /// Obsolete with error set to true turns any compiled call into a build error, while
        /// serializers can still reach it by reflection.
        /// </summary>
        [Obsolete("For serialization only", true)]
        private WcfDefaultTool() { }

        public WcfDefaultTool(int id, string partNumber, string description, int masterIdDefault, IssueBehavior issueBehavior)
        {
            Id = id;
            PartNumber = partNumber;
            Description = description;
            MasterIdDefault = masterIdDefault;
            IssueBehavior = issueBehavior;
        }


        public virtual string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append($"{nameof(PartNumber)} = " + PartNumber + "; ");
            sb.Append($"{nameof(Description)} = " + Description + "; ");
            sb.Append($"{nameof(MasterIdDefault)} = {MasterIdDefault}; ");
            sb.Append($"{nameof(IssueBehavior)} = {IssueBehavior}; ");
            return sb.ToString();
        }

    }

    public static class WcfDefaultToolExtensions
    {
        public static WcfDefaultTool GetByPartNumberIssueBehavior(this List<WcfDefaultTool> defaultTools, string partnumber, IssueBehavior issueBehavior)
        {
            // Matches the part number exactly and case-sensitively, returns null when nothing
            // matches and the first entry when there are duplicates; every PartNumber in the list
            // must be non-null.
            return defaultTools.FirstOrDefault(dt => dt.PartNumber.Equals(partnumber) && dt.IssueBehavior == issueBehavior);
        }
    }
}
