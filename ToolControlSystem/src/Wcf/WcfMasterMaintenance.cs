using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A maintenance that every tool of a master needs (a row of the MasterMaintenances table),
    /// with its overdue and warning limits. A null limit is not checked.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfMasterMaintenance : ILoggable, I_IdObject
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [IsDbForeignKey]
        [DataMember]
        public int MasterToolId { get; set; }

        [IsDbForeignKey]
        [DataMember]
        public int MaintenanceTypeId { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? OverdueDays { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? OverdueMaintCycles { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? OverdueUses { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? OverdueIssues { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? WarningDays { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? WarningMaintCycles { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? WarningUses { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? WarningIssues { get; set; }

        /// <summary>
        /// Days until a new tool's first maintenance is due.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        public int? InitialOverdueDays { get; set; }

        /// <summary>
        /// The name of the maintenance type, when read along with it.
        /// </summary>
        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public WcfCustomText CustomText { get; set; }

        /// <summary>
        /// The maintenance record a tool starts with: nothing done yet, the counters this
        /// maintenance limits at 0, and the first due date InitialOverdueDays from today.
        /// </summary>
        public WcfToolMaintenance ConvertToNewToolMaintenance(int toolId)
        {
            return new WcfToolMaintenance
            {
                ToolId = toolId,
                MasterMaintenanceId = Id,
                Cycles = 0,
                Uses = OverdueUses != null || WarningUses != null ? 0 : (uint?)null,
                Issues = OverdueIssues != null || WarningIssues != null ? 0 : (uint?)null,
                DueDate = InitialOverdueDays != null ? DateTime.Now.Date.AddDays(InitialOverdueDays.Value) : (DateTime?)null,
            };
        }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append($"{nameof(MasterToolId)} = {MasterToolId}; ");
            sb.Append($"{nameof(MaintenanceTypeId)} = {MaintenanceTypeId}; ");
            sb.Append($"{nameof(OverdueDays)} = {OverdueDays}; ");
            sb.Append($"{nameof(OverdueMaintCycles)} = {OverdueMaintCycles}; ");
            sb.Append($"{nameof(OverdueUses)} = {OverdueUses}; ");
            sb.Append($"{nameof(OverdueIssues)} = {OverdueIssues}; ");
            sb.Append($"{nameof(WarningDays)} = {WarningDays}; ");
            sb.Append($"{nameof(WarningMaintCycles)} = {WarningMaintCycles}; ");
            sb.Append($"{nameof(WarningUses)} = {WarningUses}; ");
            sb.Append($"{nameof(WarningIssues)} = {WarningIssues}; ");
            sb.Append($"{nameof(InitialOverdueDays)} = {InitialOverdueDays}; ");
            return sb.ToString();
        }
    }
}
