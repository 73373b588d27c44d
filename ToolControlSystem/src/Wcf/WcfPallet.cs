using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Links one location to two pockets: the pocket holding the pallet's serial number label and
    /// the pocket holding the pallet's tools.
    /// </summary>
    [Serializable, DataContract]
    public class WcfPallet : ILoggable
    {
        /// <summary>
        /// The ID of the Location to which this Pallet Pocket is assigned.
        /// </summary>
        [IsDbForeignKey]
        [DataMember]
        public int LocationID { get; set; }

        /// <summary>
        /// The ID of the Pocket that holds the Pallet's serial number label
        /// </summary>
        [IsDbForeignKey]
        [DataMember]
        public int PalletPocketID { get; set; }

        /// <summary>
        /// The ID of the Pocket that holds the tools on the Pallet.
        /// </summary>
        [IsDbForeignKey]
        [DataMember]
        public int ToolPocketID { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            // All three keys are plain ints, so a missing pocket shows up in the log as 0 and is
            // not left out.
            var info = new StringBuilder();
            info.Append($"{nameof(LocationID)} = {LocationID}; ");
            info.Append($"{nameof(PalletPocketID)} = {PalletPocketID}; ");
            info.Append($"{nameof(ToolPocketID)} = {ToolPocketID}; ");
            return info.ToString();
        }
    }
}
