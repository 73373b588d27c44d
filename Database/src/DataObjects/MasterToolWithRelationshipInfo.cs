/*
 * Groups a master tool with its master maintenances and two lists of kit parent-child links, and
 * builds a log string from whichever of these are set.
 */
using System.Collections.Generic;
using System.Text;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.DataObjects
{
    public class MasterToolWithRelationshipInfo : ILoggable
    {
        public WcfMasterTool MasterTool { get; set; }
        public List<WcfMasterMaintenance> MasterMaintenances { get; set; }
        public List<WcfMasterToolParentChild> KitTemplate { get; set; }
        public List<WcfMasterToolParentChild> KitParents { get; set; }

        /// <summary>
        /// Virtual, so derived types can extend the output. A null member is skipped entirely,
        /// heading included. An empty list still writes its heading, so an empty KitParents yields
        /// just "KitParents: ". Entries are appended back to back with no separator between them.
        /// </summary>
        public virtual string LogInfo()
        {
            var log = new StringBuilder();
            if (MasterTool != null)
                log.Append(MasterTool.LogInfo());
            if (MasterMaintenances != null)
            {
                log.Append("MasterMaintenances: ");
                foreach (var maintenance in MasterMaintenances)
                {
                    log.Append(maintenance.LogInfo());
                }
            }

            if (KitTemplate != null)
            {
                log.Append("KitTemplate: ");
                foreach (var masterToolParentChild in KitTemplate)
                {
                    log.Append(masterToolParentChild.LogInfo());
                }
            }

            if (KitParents != null)
            {
                log.Append("KitParents: ");
                foreach (var masterToolParentChild in KitParents)
                {
                    log.Append(masterToolParentChild.LogInfo());
                }
            }
            return log.ToString();
        }
    }
}
