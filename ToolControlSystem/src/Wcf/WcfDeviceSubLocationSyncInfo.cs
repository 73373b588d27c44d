/*
 * Pairs a location id with a list of location sync records for transfer as a data contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [Serializable]
    public class WcfDeviceSubLocationSyncInfo
    {
        [DataMember]
        public int LocationId { get; set; }

        [DataMember]
        public List<WcfDeviceLocationSyncInfo> SubLocations { get; set; }
    }
}
