using System;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// An id with the display name read along with it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfNameId : IScreenObject, I_IdObject
    {
        public WcfNameId(int id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        public override string ToString() => DisplayName;
    }
}
