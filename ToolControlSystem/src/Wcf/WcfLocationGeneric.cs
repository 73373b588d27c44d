using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A generic (sub) location that can be chosen as a work location; Types holds the location
    /// types it serves, and its Deactivated flag.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfLocationGeneric : ILoggable, IScreenObject, I_IdObject
    {
        public WcfLocationGeneric(int id, string name, LocationGenericTypes types)
        {
            Id = id;
            Name = name;
            Types = types;
        }

        protected WcfLocationGeneric()
        {
        }

        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public LocationGenericTypes Types { get; set; }

        public bool Deactivated => Types.HasFlag(LocationGenericTypes.Deactivated);

        public string DisplayName => Name;

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append("Name = " + Name + "; ");
            sb.Append($"{nameof(Types)} = {Types}; ");
            return sb.ToString();
        }
    }
}
