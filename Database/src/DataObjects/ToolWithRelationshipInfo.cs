/*
 * Carries a tool with its issued, status and maintenance flags and its parent and child links, and
 * logs them as compact JSON.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.DataObjects
{
    public class ToolWithRelationshipInfo : ILoggable
    {
        public ToolWithRelationshipInfo(WcfTool tool, bool isIssued, bool hasStatus, bool hasMaintenances, WcfToolsParentChild parent, WcfToolsParentChild[] children)
        {
            Tool = tool;
            IsIssued = isIssued;
            HasStatus = hasStatus;
            HasMaintenances = hasMaintenances;
            Parent = parent;
            Children = children;
        }

        public WcfTool Tool { get; }
        public bool IsIssued { get; set; }
        public bool HasStatus { get; set; }
        public bool HasMaintenances { get; set; }
        public WcfToolsParentChild Parent { get; }
        public WcfToolsParentChild[] Children { get; set; }

        /// <summary>
        /// Writes the object from LogInfo_JObject on one line with no indentation.
        /// </summary>
        public string LogInfo()
        {
            return LogInfo_JObject().ToString(Formatting.None);
        }

        /// <summary>
        /// Tool and Parent become JSON nulls when missing, so a partly filled instance can still be
        /// logged.
        /// </summary>
        public JObject LogInfo_JObject()
        {
            var jObject = new JObject
            {
                [nameof(Tool)] = Tool?.LogInfo(),
                [nameof(IsIssued)] = IsIssued,
                [nameof(HasStatus)] = HasStatus,
                [nameof(HasMaintenances)] = HasMaintenances,
                [nameof(Parent)] = Parent?.LogInfo(),
            };

            // Children takes one of three forms: null, a "Count=N" string when there are more than
            // 20 entries (25 children log as "Count=25"), or otherwise an array of each child's
            // log text.
            if (Children == null)
            {
                jObject.Add(nameof(Children), null);
            }
            else if (Children.Length > 20)
            {
                jObject.Add(nameof(Children), $"Count={Children.Length}");
            }
            else
            {
                jObject.Add(nameof(Children), new JArray(Children?.Select(c => c.LogInfo())));
            }


            return jObject;
        }
    }
}
