using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool master (a row of the MasterTools table): what kind of tool its instances are and how
    /// they are issued, with the master's user-defined field values.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfMasterTool : AbstractWcfObjectWithUserDefinedFields, I_IdObject, IActiveObject
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }

        [DataMember]
        public string PartNumber { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public IssueBehavior IssueBehavior { get; set; }

        [IsDbNullable]
        [DataMember]
        public DateTime? ImageUpdated { get; set; }

        /// <summary>
        /// The unit the quantities of this master are counted in.
        /// </summary>
        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? IssueUnit { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? ReturnVerify { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? IssueVerify { get; set; }

        [IsDbNullable]
        [DataMember]
        public string Tag { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? DefaultTolerance { get; set; }

        /// <summary>
        /// Events of the kit's children are logged too.
        /// </summary>
        [DataMember]
        public bool RecordChildEvents { get; set; }

        /// <summary>
        /// A status is set on a kit whose children do not match its template.
        /// </summary>
        [DataMember]
        public bool StatusOnTemplateMismatch { get; set; }

        protected override void AddLogInfo(StringBuilder info)
        {
            info.Append($"{nameof(Id)} = {Id}; ");
            info.Append($"{nameof(Deactivated)} = {Deactivated}; ");
            info.Append("PartNumber = " + PartNumber + "; ");
            info.Append("Description = " + Description + "; ");
            info.Append($"{nameof(IssueBehavior)} = {IssueBehavior}; ");
            info.Append($"{nameof(ImageUpdated)} = {ImageUpdated}; ");
            info.Append($"{nameof(IssueUnit)} = {IssueUnit}; ");
            info.Append($"{nameof(ReturnVerify)} = {ReturnVerify}; ");
            info.Append($"{nameof(IssueVerify)} = {IssueVerify}; ");
            info.Append("Tag = " + Tag + "; ");
            info.Append($"{nameof(DefaultTolerance)} = {DefaultTolerance}; ");
            info.Append($"{nameof(RecordChildEvents)} = {RecordChildEvents}; ");
            info.Append($"{nameof(StatusOnTemplateMismatch)} = {StatusOnTemplateMismatch}; ");
        }
    }
}
