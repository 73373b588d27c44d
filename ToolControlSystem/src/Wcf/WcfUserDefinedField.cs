using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The definition of a user-defined field (a row of the UserDefinedFields table): the table it
    /// adds a column to, the column's data type and its localized name. Delete removes it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfUserDefinedField : ILoggable
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public UserDefinedFieldTargets TargetTable { get; set; }

        [DataMember]
        public UserDefinedFieldDataTypes DataType { get; set; }

        [DataMember]
        public WcfCustomText NameText { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public bool Delete { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(ID)} = {ID}; ");
            sb.Append($"{nameof(TargetTable)} = {TargetTable}; ");
            sb.Append($"{nameof(DataType)} = {DataType}; ");
            if (NameText != null)
            {
                sb.Append("NameText = " + NameText.LogInfo() + "; ");
            }
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            return sb.ToString();
        }
    }
}
