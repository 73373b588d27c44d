using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool read together with its master, home location and statuses for display.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolDisplay : ITagLookupResult
    {
        [DataMember]
        public WcfTool Tool { get; set; }

        [DataMember]
        public WcfMasterTool MasterTool { get; set; }

        [DataMember]
        public WcfLocation HomeLocation { get; set; }

        /// <summary>
        /// The tool's statuses; null when it has none.
        /// </summary>
        [DataMember]
        public List<WcfToolStatusDisplay> Status { get; set; }
    }
}
