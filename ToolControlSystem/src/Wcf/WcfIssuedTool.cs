using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool that is issued to an employee (a row of the IssuedTools table). LoggingToolId is
    /// the tool the issue is logged against: the kit parent for a kit child, else the tool itself.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfIssuedTool : ILoggable
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int ToolId { get; set; }

        [IsDbForeignKey]
        [DataMember]
        public int LoggingToolId { get; set; }

        [IsDbForeignKey]
        [DataMember]
        public int EmployeeId { get; set; }

        /// <summary>
        /// The work location the tool was taken to.
        /// </summary>
        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? LocationId { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? GenericId { get; set; }

        [IsDbNullable]
        [DataMember]
        public string WorkOrder { get; set; }

        [DataMember]
        public DateTime IssuedTime { get; set; }

        [DataMember]
        public bool InTransit { get; set; }

        [DataMember]
        public decimal Quantity { get; set; }

        [DataMember]
        public IssueBehavior IssueBehavior { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(ToolId)} = {ToolId}; ");
            sb.Append($"{nameof(LoggingToolId)} = {LoggingToolId}; ");
            sb.Append($"{nameof(EmployeeId)} = {EmployeeId}; ");
            sb.Append($"{nameof(LocationId)} = {LocationId}; ");
            sb.Append($"{nameof(GenericId)} = {GenericId}; ");
            sb.Append("WorkOrder = " + WorkOrder + "; ");
            sb.Append($"{nameof(IssuedTime)} = {IssuedTime}; ");
            sb.Append($"{nameof(InTransit)} = {InTransit}; ");
            sb.Append($"{nameof(Quantity)} = {Quantity}; ");
            sb.Append($"{nameof(IssueBehavior)} = {IssueBehavior}; ");
            return sb.ToString();
        }
    }
}
