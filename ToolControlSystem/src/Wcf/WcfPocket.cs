using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Represents a Pocket in the database as a serializable DataContract.
    /// </summary>
    [Serializable, DataContract]
    public class WcfPocket : ILoggable
    {
        /// <summary>
        /// The primary key to the Pocket table.
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public int ID { get; set; }

        /// <summary>
        /// The foreign key to the Location in which the Pocket resides.
        /// </summary>
        [IsDbForeignKey]
        [DataMember]
        public int LocationID { get; set; }

        /// <summary>
        /// Zero-based index specifying which drawer (horizontal level) the Pocket is on for this Location.
        /// </summary>
        [DataMember]
        public int Drawer { get; set; }

        /// <summary>
        /// The max number of millimeters different a measured distance can deviate from the expected distance and still be verified.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        public int? Tolerance { get; set; }

        /// <summary>
        /// Foreign key to the Region of Interest table for this Pocket's ROI, if any. The ROI is the subregion of the whole device's 
        /// field of view which corresponds to the location of a Pocket. 
        /// A value of 0 indicates that this Pocket does not have a Region of Interest defined.
        /// </summary>
        [IsDbForeignKey]
        [DataMember]
        public int ROIID { get; set; }

        /// <summary>
        /// Foreign key to whatever Tool is recorded as the master reference in this Pocket, or 0 for no tool.
        /// </summary>
        [IsDbForeignKey]
        [DataMember]
        public int MasterToolID { get; set; }

        /// <summary>
        /// Part Number for the Foam file that specifies how many tool rings should be shown when displaying this pocket's tools.
        /// Should match PartNumber field of Foam table on device and SNumber should match SNumber.
        /// Can be empty as long as FoamFileSNumber is null or zero.
        /// </summary>
        [DataMember]
        public string FoamFilePartNumber { get; set; }

        /// <summary>
        /// S Number for the Foam file that specifies how many tool rings should be shown when displaying this pocket's tools.
        /// Works in conjunction with FoamFilePartNumber (which see) or can be null/zero if FoamFilePartNumber is empty string.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        public int? FoamFileSNumber { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            // Tolerance is left out when it is null, but FoamFileSNumber is always written and
            // shows as empty when it is null.
            var info = new StringBuilder();
            info.Append($"{nameof(ID)} = {ID}; ");
            info.Append($"{nameof(LocationID)} = {LocationID}; ");
            info.Append($"{nameof(Drawer)} = {Drawer}; ");
            if (Tolerance != null) info.Append($"{nameof(Tolerance)} = {Tolerance.Value}; ");
            info.Append($"{nameof(ROIID)} = {ROIID}; ");
            info.Append($"{nameof(MasterToolID)} = {MasterToolID}; ");
            info.Append($"{nameof(FoamFilePartNumber)} = {FoamFilePartNumber}; ");
            info.Append($"{nameof(FoamFileSNumber)} = {FoamFileSNumber}; ");
            return info.ToString();
        }
    }
}
