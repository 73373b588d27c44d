using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A work shift (a row of the Shifts table). Times are minutes after midnight; DayCode has
    /// bit 0 for Sunday to bit 6 for Saturday. Delete removes it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfShift : ILoggable, IScreenObject, I_IdObject
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int StartTime { get; set; }

        [DataMember]
        public int EndTime { get; set; }

        [DataMember]
        public int DayCode { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public bool Delete { get; set; }

        public string DisplayName => Name;

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append("Name = " + Name + "; ");
            sb.Append($"{nameof(StartTime)} = {StartTime}; ");
            sb.Append($"{nameof(EndTime)} = {EndTime}; ");
            sb.Append($"{nameof(DayCode)} = {DayCode}; ");
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            return sb.ToString();
        }
    }
}
