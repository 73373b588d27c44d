/*
 * Bundles one drawer's sync payload for a device location, namely the pocket and pallet lists plus
 * the drawer data, all serialized as a data contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [Serializable]
    public class WcfDeviceDrawerSyncInfo
    {
        [DataMember]
        public List<WcfPocketSyncData> PocketInfo { get; set; }

        [DataMember]
        public List<WcfPallet> PalletInfo { get; set; }


        [DataMember]
        public int Drawer { get; set; }


        [DataMember]
        public int DeviceLocationID { get; set; }

        [DataMember]
        public WcfDrawerData DrawerData { get; set; }



        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(DeviceLocationID)} = {DeviceLocationID}; ");
            sb.Append($"{nameof(Drawer)} = {Drawer}; ");
            // Lists log their counts, not their items; a null list logs "null" while an empty one
            // logs 0, so the two cases can be told apart.
            sb.Append($"{nameof(PocketInfo)} count = " + (PocketInfo?.Count.ToString() ?? "null") + "; ");
            sb.Append($"{nameof(PalletInfo)} count = " + (PalletInfo?.Count.ToString() ?? "null") + "; ");
            sb.Append($"{nameof(DrawerData)} = " + (DrawerData?.LogInfo() ?? "null") + "; ");
            return sb.ToString();
        }

    }
}
