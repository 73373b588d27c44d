using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Extra data of a master tool (a row of the MasterToolsData table).
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfMasterToolData : ILoggable
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int MasterToolId { get; set; }

        [IsDbNullable]
        [DataMember]
        [ExcludeFromStringCleanup]
        public string SignatureConstants { get; set; }

        /// <summary>
        /// Nothing worth storing: the row is removed rather than written empty.
        /// </summary>
        public bool AllValuesEmpty => string.IsNullOrEmpty(SignatureConstants);

        public string LogInfo()
        {
            return $"{nameof(MasterToolId)} = {MasterToolId}; SignatureConstants = " + SignatureConstants + "; ";
        }
    }
}
