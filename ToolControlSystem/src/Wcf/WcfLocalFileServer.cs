/*
 * Carries one file share record (id, server path, notes) between client and service, with a Delete
 * flag and a one-line text form for the log.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A file share that devices keep their files on (a row of the LocalFileServers table).
    /// Delete removes it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfLocalFileServer : ILoggable, I_IdObject
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string ServerPath { get; set; }

        [IsDbNullable]
        [DataMember]
        public string Notes { get; set; }

        /// <summary>
        /// Like Id, it is left out of the update and match tests.
        /// </summary>
        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public bool Delete { get; set; }

        /// <summary>
        /// Lists every field as "Name = value; " pairs; a null ServerPath or Notes prints as empty
        /// text, since string concatenation treats null as empty.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append("ServerPath = " + ServerPath + "; ");
            sb.Append("Notes = " + Notes + "; ");
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            return sb.ToString();
        }
    }
}
