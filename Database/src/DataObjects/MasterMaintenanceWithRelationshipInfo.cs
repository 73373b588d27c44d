/*
 * Pairs a master maintenance record with a flag saying whether maintenances exist for it, and logs
 * both as one line.
 */
using System.Text;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.DataObjects
{
    public class MasterMaintenanceWithRelationshipInfo : ILoggable
    {
        public WcfMasterMaintenance MasterMaintenance { get; set; }
        public bool HasMaintenances { get; set; }

        /// <summary>
        /// MasterMaintenance must be set first; its text comes before the flag.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append(MasterMaintenance.LogInfo());
            sb.Append($"{nameof(HasMaintenances)} = {HasMaintenances}; ");
            return sb.ToString();
        }
    }
}
