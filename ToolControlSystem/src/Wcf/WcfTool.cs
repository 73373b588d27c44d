/*
 * Carries one tool instance, with several constructors and a LogInfo. The full constructor sets
 * every member; the new-tool constructor and the copy constructor both chain into it, so a new
 * member has to be added there and passed in both chains. The id-only and protected constructors
 * leave every other member at its default. LogInfo writes the members in the full constructor's
 * parameter order, not in declaration order.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool instance (a row of the Tools table), with its kit parent and tag from the joined
    /// tables.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfTool : ILoggable, IActiveObject
    {
        /// <summary>
        /// Every argument is positional and many share a type, so swapping homeLocationId with
        /// deviceLocationId, or customerId with serialNumber, still compiles and stores the wrong
        /// values.
        /// </summary>
        public WcfTool(int id, bool deactivated, int masterToolId, int defaultToolId, int homeLocationId, int deviceLocationId, int? pocketId, int? parentToolId,
            string customerId, string serialNumber, string user01, string user02, decimal quantity, decimal? quantityThreshold, int? colorTag, string tag)
        {
            ID = id;
            Deactivated = deactivated;
            MasterToolID = masterToolId;
            DefaultToolID = defaultToolId;
            HomeLocationID = homeLocationId;
            DeviceLocationID = deviceLocationId;
            PocketID = pocketId;
            ParentToolID = parentToolId;
            CustomerID = customerId;
            SerialNumber = serialNumber;
            User01 = user01;
            User02 = user02;
            Quantity = quantity;
            QuantityThreshold = quantityThreshold;
            ColorTag = colorTag;
            Tag = tag;
        }

        /// <summary>
        /// A new active tool of quantity 1; without a home location it is at home in its device.
        /// </summary>
        public WcfTool(int masterToolId, int defaultToolId, int deviceLocationId, int? homeLocationId, int? pocketId, int id)
            : this(id, false, masterToolId, defaultToolId, homeLocationId ?? deviceLocationId, deviceLocationId, pocketId, null, null, null, null, null, 1, null, null, null)
        {
        }

        /// <summary>
        /// Leaves every other member at its default: Deactivated false, each non-nullable id 0,
        /// Quantity 0 and each nullable member null.
        /// </summary>
        public WcfTool(int id)
        {
            ID = id;
        }

        /// <summary>
        /// All members are value types or strings, so the copy can be changed without touching the
        /// source; a null argument throws on the first member read.
        /// </summary>
        public WcfTool(WcfTool other)
            : this(other.ID, other.Deactivated, other.MasterToolID, other.DefaultToolID, other.HomeLocationID, other.DeviceLocationID, other.PocketID, other.ParentToolID,
                  other.CustomerID, other.SerialNumber, other.User01, other.User02, other.Quantity, other.QuantityThreshold, other.ColorTag, other.Tag)
        {
        }

        /// <summary>
        /// Reachable only from derived types; sets nothing, so every member keeps its default.
        /// </summary>
        protected WcfTool()
        {
        }

        [ExcludeFromUpdateTest]
        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? PocketID { get; set; }

        [IsDbForeignKey]
        [DataMember]
        public int MasterToolID { get; set; }

        [IsDbForeignKey]
        [DataMember]
        public int DefaultToolID { get; set; }

        /// <summary>
        /// When the new-tool constructor gets no home location, this takes DeviceLocationID, e.g.
        /// device 40 with home null gives HomeLocationID 40.
        /// </summary>
        [IsDbForeignKey]
        [DataMember]
        public int HomeLocationID { get; set; }

        [IsDbForeignKey]
        [DataMember]
        public int DeviceLocationID { get; set; }

        /// <summary>
        /// The kit this tool belongs to (ToolsParentChild); null when it is not in a kit.
        /// </summary>
        [ExcludeFromUpdateTest]
        [IsDbNullable]
        [DataMember]
        public int? ParentToolID { get; set; }

        [IsDbNullable]
        [DataMember]
        public string CustomerID { get; set; }

        [IsDbNullable]
        [DataMember]
        public string SerialNumber { get; set; }

        [IsDbNullable]
        [DataMember]
        public string User01 { get; set; }

        [IsDbNullable]
        [DataMember]
        public string User02 { get; set; }

        /// <summary>
        /// The new-tool constructor sets this to 1; the id-only and protected constructors leave it
        /// at 0.
        /// </summary>
        [DataMember]
        public decimal Quantity { get; set; }

        [IsDbNullable]
        [DataMember]
        public decimal? QuantityThreshold { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? ColorTag { get; set; }

        /// <summary>
        /// The tool's tag (Tags table); null when it has none.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        public string Tag { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            // Keep this order matched to the full constructor's parameters if members are added.
            sb.Append($"{nameof(ID)} = {ID}; ");
            sb.Append($"{nameof(Deactivated)} = {Deactivated}; ");
            sb.Append($"{nameof(MasterToolID)} = {MasterToolID}; ");
            sb.Append($"{nameof(DefaultToolID)} = {DefaultToolID}; ");
            sb.Append($"{nameof(HomeLocationID)} = {HomeLocationID}; ");
            sb.Append($"{nameof(DeviceLocationID)} = {DeviceLocationID}; ");
            sb.Append($"{nameof(PocketID)} = {PocketID}; ");
            sb.Append($"{nameof(ParentToolID)} = {ParentToolID}; ");
            // Null strings concatenate as empty, so a tool without a customer id logs "CustomerID
            // = ; ".
            sb.Append("CustomerID = " + CustomerID + "; ");
            sb.Append("SerialNumber = " + SerialNumber + "; ");
            sb.Append("User01 = " + User01 + "; ");
            sb.Append("User02 = " + User02 + "; ");
            // Decimals are interpolated in the current culture, so 1.5 may log as "1,5".
            sb.Append($"{nameof(Quantity)} = {Quantity}; ");
            sb.Append($"{nameof(QuantityThreshold)} = {QuantityThreshold}; ");
            sb.Append($"{nameof(ColorTag)} = {ColorTag}; ");
            sb.Append("Tag = " + Tag + "; ");
            return sb.ToString();
        }
    }
}
