/*
 * Links a badge string to an employee until an end time, and logs the three values on one line.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A badge an employee may use until EndTime.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfTemporaryBadge : ILoggable
    {
        [IsDbForeignKey]
        [DataMember]
        public int EmployeeId { get; set; }

        [DataMember]
        public string Badge { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        public string LogInfo()
        {
            // EndTime is formatted in the current culture; a null Badge logs as an empty value.
            return $"{nameof(EmployeeId)} = {EmployeeId}; Badge = " + Badge + $"; {nameof(EndTime)} = {EndTime}; ";
        }
    }
}
