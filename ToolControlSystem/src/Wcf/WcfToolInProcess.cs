/*
 * Carries one tool-in-process row between the service and its clients as a serializable WCF data
 * contract, together with the employee and location display names read with it, and renders the
 * stored columns as one log line. The display names and IssuedToEmp are the only members marked
 * with both ExcludeFromUpdateTest and ExcludeFromMatchTest, and they are also the ones LogInfo
 * leaves out.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool or personal tool that was dropped off and is being processed (a row of the
    /// ToolsInProcess table), with the names read along with it for display.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolInProcess : ILoggable
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// Like PersonalToolID, this key is nullable: a row refers to a tool or a personal tool,
        /// and nothing in this class requires either of them to be set.
        /// </summary>
        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? ToolID { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? PersonalToolID { get; set; }

        /// <summary>
        /// The tracking bag the tool travels in.
        /// </summary>
        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? TrackingID { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// The employee who dropped the tool off.
        /// </summary>
        [IsDbForeignKey]
        [DataMember]
        public int OriginatorID { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public string OriginatorDisplayName { get; set; }

        /// <summary>
        /// The employee now responsible for the tool.
        /// </summary>
        [IsDbForeignKey]
        [DataMember]
        public int RespEmpId { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public string RespEmpDisplayName { get; set; }

        [IsDbForeignKey]
        [DataMember]
        public int LocationId { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public string LocationDisplayName { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public WcfNameId IssuedToEmp { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? Compartment { get; set; }

        /// <summary>
        /// DestLocationId and DestEmpId are both nullable, so as far as this class goes a row may
        /// have a destination location, a destination employee, both or neither.
        /// </summary>
        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? DestLocationId { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? DestEmpId { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public string DestEmpDisplayName { get; set; }

        /// <summary>
        /// Writes each stored column as "Name = value; " in declaration order. A null nullable
        /// value prints as nothing after the "=", e.g. "ToolID = ; ", and StartTime is formatted in
        /// the current culture.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append($"{nameof(ToolID)} = {ToolID}; ");
            sb.Append($"{nameof(PersonalToolID)} = {PersonalToolID}; ");
            sb.Append($"{nameof(TrackingID)} = {TrackingID}; ");
            sb.Append($"{nameof(StartTime)} = {StartTime}; ");
            sb.Append($"{nameof(OriginatorID)} = {OriginatorID}; ");
            sb.Append($"{nameof(RespEmpId)} = {RespEmpId}; ");
            sb.Append($"{nameof(LocationId)} = {LocationId}; ");
            sb.Append($"{nameof(Compartment)} = {Compartment}; ");
            sb.Append($"{nameof(DestLocationId)} = {DestLocationId}; ");
            sb.Append($"{nameof(DestEmpId)} = {DestEmpId}; ");
            return sb.ToString();
        }
    }
}
