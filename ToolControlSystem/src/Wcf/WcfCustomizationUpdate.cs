using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Adds, changes or (Delete) removes a customization. EmployeeIds and LocationIds list who has
    /// it as their default; IsSetDefault with EmployeeId or LocationId makes it the default of
    /// that employee or location.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfCustomizationUpdate : ILoggable
    {
        [DataMember]
        public WcfCustomization Customization { get; set; }

        [DataMember]
        public bool Delete { get; set; }

        [DataMember]
        public List<int> EmployeeIds { get; set; }

        [DataMember]
        public List<int> LocationIds { get; set; }

        [DataMember]
        public int? EmployeeId { get; set; }

        [DataMember]
        public int? LocationId { get; set; }

        [DataMember]
        public bool IsSetDefault { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append("Customization = " + Customization?.LogInfo() + "; ");
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            if (EmployeeIds != null)
            {
                sb.Append($"{nameof(EmployeeIds)} = {string.Join(",", EmployeeIds)}; ");
            }
            if (LocationIds != null)
            {
                sb.Append($"{nameof(LocationIds)} = {string.Join(",", LocationIds)}; ");
            }
            sb.Append($"{nameof(EmployeeId)} = {EmployeeId}; ");
            sb.Append($"{nameof(LocationId)} = {LocationId}; ");
            sb.Append($"{nameof(IsSetDefault)} = {IsSetDefault}; ");
            return sb.ToString();
        }
    }
}
