/*
 * Represents an employee group row for WCF and binary serialization. It satisfies I_IdObject
 * through Id and shows its Name as DisplayName.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A group of employees (a row of the Groups table).
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfGroup : ILoggable, IScreenObject, I_IdObject, IActiveObject
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }

        [DataMember]
        public string Name { get; set; }

        [IsDbForeignKey]
        [DataMember]
        public int HomeLocationId { get; set; }

        /// <summary>
        /// Not a DataMember, so it is not transferred and is always read from Name.
        /// </summary>
        public string DisplayName => Name;

        /// <summary>
        /// Logs every stored member; DisplayName is left out because it repeats Name.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append($"{nameof(Deactivated)} = {Deactivated}; ");
            sb.Append("Name = " + Name + "; ");
            sb.Append($"{nameof(HomeLocationId)} = {HomeLocationId}; ");
            return sb.ToString();
        }
    }
}
