using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ToolControlReports.Nodes
{
    /// <summary>
    /// Layout of a custom report as stored in the report's data: the root names the report and its
    /// children are the columns, each naming the data field it shows.
    /// </summary>
    [DataContract]
    public class ReportTreeNode
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public bool Hidden { get; set; }

        [DataMember]
        public List<ReportTreeNode> Children { get; set; } = new List<ReportTreeNode>();
    }
}
