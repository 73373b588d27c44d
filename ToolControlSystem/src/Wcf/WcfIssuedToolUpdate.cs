using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Issues and/or returns a quantity of a tool; with both quantities 0 the issued record's
    /// fields (employee, location, work order, ...) are edited.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfIssuedToolUpdate : ILoggable
    {
        public WcfIssuedToolUpdate(WcfIssuedTool issuedTool, int employeeId, decimal quantityToIssue, decimal quantityToReturn, bool isAdminOverride = false)
        {
            IssuedTool = issuedTool;
            EmployeeId = employeeId;
            QuantityToIssue = quantityToIssue;
            QuantityToReturn = quantityToReturn;
            IsAdminOverride = isAdminOverride;
        }

        protected WcfIssuedToolUpdate()
        {
        }

        [DataMember]
        public WcfIssuedTool IssuedTool { get; set; }

        /// <summary>
        /// The employee the tool is issued to or returned by.
        /// </summary>
        [DataMember]
        public int EmployeeId { get; set; }

        [DataMember]
        public decimal QuantityToIssue { get; set; }

        [DataMember]
        public decimal QuantityToReturn { get; set; }

        /// <summary>
        /// The issue or return was forced by an administrator.
        /// </summary>
        [DataMember]
        public bool IsAdminOverride { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append("IssuedTool = " + IssuedTool?.LogInfo() + "; ");
            sb.Append($"{nameof(EmployeeId)} = {EmployeeId}; ");
            sb.Append($"{nameof(QuantityToIssue)} = {QuantityToIssue}; ");
            sb.Append($"{nameof(QuantityToReturn)} = {QuantityToReturn}; ");
            sb.Append($"{nameof(IsAdminOverride)} = {IsAdminOverride}; ");
            return sb.ToString();
        }
    }
}
