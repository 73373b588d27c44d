/*
 * Carries one location update with its local ids and two conflict flags, and renders them as text
 * for logs.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [Serializable]
    public class WcfDeviceLocationSyncInfo
    {
        [DataMember]
        public WcfLocationUpdate LocationUpdate { get; set; }

        [DataMember]
        public int LocalLocationId { get; set; }

        [DataMember]
        public int LocalParentId { get; set; }

        [DataMember]
        public bool TagConflict { get; set; }

        [DataMember]
        public bool CustomerIdConflict { get; set; }


        public string LogInfo()
        {
            var sb = new StringBuilder();
            
            // A null LocationUpdate logs as empty text. Each conflict flag that is set adds its
            // own line, so with both flags set the result has three lines.
            sb.AppendLine($"{nameof(LocationUpdate)} (LocalID {LocalLocationId})(LocalParentID {LocalParentId})  = {LocationUpdate?.LogInfo()}; ");

            if (TagConflict)
            {
                sb.AppendLine("!!! TAG CONFLICT !!!");
            }
            if (CustomerIdConflict)
            {
                sb.AppendLine("!!! CUSTOMERID CONFLICT !!!");
            }
            return sb.ToString();
        }
    }
}
