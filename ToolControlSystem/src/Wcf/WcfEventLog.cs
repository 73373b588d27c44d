using System;
using System.Text;
using System.Globalization;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Contract for event log entries
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfEventLog : ILoggable
    {
        /// <summary>
        /// ID
        /// </summary>
        [DataMember]
        public int ID { get; set; }

        /// <summary>
        /// Event Time
        /// </summary>
        [DataMember]
        public DateTime EventTime { get; set; }

        /// <summary>
        /// Action
        /// </summary>
        [DataMember]
        public LogActions Action { get; set; }

        /// <summary>
        /// Tool ID
        /// </summary>
         [DataMember]
        public int? ToolId { get; set; }

        /// <summary>
        /// Drawer
        /// </summary>
        [DataMember]
        public int? Drawer { get; set; }

        /// <summary>
        /// ROI ID
        /// </summary>
        [DataMember]
        public int? RoiID { get; set; }

        /// <summary>
        /// Location Source ID
        /// </summary>
        [DataMember]
        public int? LocationSourceID { get; set; }

        /// <summary>
        /// Location Destination ID
        /// </summary>
        [DataMember]
        public int? LocationDestID { get; set; }

        /// <summary>
        /// Location Generic ID
        /// </summary>
        [DataMember]
        public int? LocationGenericID { get; set; }

        /// <summary>
        /// Tool work order
        /// </summary>
        [DataMember]
        public string WorkOrder { get; set; }


        /// <summary>
        /// Parent Affected Employee ID
        /// </summary>
        [DataMember]
        public int? ParentAffEmpID { get; set; }

        /// <summary>
        /// Parent Source ID
        /// </summary>
        [DataMember]
        public int? ParentSourceID { get; set; }

        /// <summary>
        /// Parent Destination ID
        /// </summary>
        [DataMember]
        public int? ParentDestID { get; set; }

        /// <summary>
        /// Parent Group ID
        /// </summary>
        [DataMember]
        public int? ParentGroupID { get; set; }

        /// <summary>
        /// Employee ID
        /// </summary>
        [DataMember]
        public int? EmployeeId { get; set; }

        /// <summary>
        /// Affected Employee ID
        /// </summary>
        [DataMember]
        public int? AffectedEmployeeId { get; set; }

        /// <summary>
        /// Group ID
        /// </summary>
        [DataMember]
        public int? GroupID { get; set; }

        /// <summary>
        /// Quantity
        /// </summary>
        [DataMember]
        public decimal? Quantity { get; set; }

        /// <summary>
        /// Data Type
        /// </summary>
        [DataMember]
        public EventLogDataTypes DataType { get; set; }

        /// <summary>
        /// Data ID Was
        /// </summary>
        [DataMember]
        public int? DataIDWas { get; set; }

        /// <summary>
        /// Data ID Is
        /// </summary>
        [DataMember]
        public int? DataIDIs { get; set; }

        /// <summary>
        /// Data
        /// </summary>
        [DataMember]
        public string Data { get; set; }

        /// <summary>
        /// Session ID
        /// </summary>
        [DataMember]
        public int? SessionID { get; set; }

        /// <summary>
        /// Process ID
        /// </summary>
        [DataMember]
        public int? ProcessID { get; set; }

        /// <summary>
        /// Device ID
        /// </summary>
        [DataMember]
        public int? DeviceID { get; set; }

        /// <summary>
        /// Null means "not set", so the getter falls back to a value worked out from the fields.
        /// </summary>
        private bool? mNeedsPocketLookup;

        /// <summary>
        /// Denotes an event is first and needs pocket search, for client side logging
        /// </summary>
        [ExcludeFromMatchTest]
        public bool NeedsPocketLookup
        {
            // Only tool events can need a lookup. An explicit setting overrides the default;
            // otherwise a lookup is needed when the drawer or the ROI is unknown. For example,
            // ToolId=5, Drawer=2, RoiID=null gives true, while ToolId=null always gives false.
            get { return ToolId.HasValue && (mNeedsPocketLookup ?? (!Drawer.HasValue || !RoiID.HasValue)); }
            set { mNeedsPocketLookup = value; }
        }

        /// <summary>
        /// Log information
        /// </summary>
        /// <returns>Log information string</returns>
        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{nameof(ID)} {ID}; ");
            // Seconds are included here, unlike the drawer log format, so that ordered events can
            // be told apart.
            sb.Append("EventTime " + EventTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "; ");
            sb.Append($"{nameof(Action)} {Action}; ");
            // Only fields that have a value are logged, which keeps entries short; Action and
            // DataType are always written.
            if (ToolId.HasValue) sb.Append($"{nameof(ToolId)} {ToolId.Value}; ");
            if (Drawer.HasValue) sb.Append($"{nameof(Drawer)} {Drawer.Value}; ");
            if (RoiID.HasValue) sb.Append($"{nameof(RoiID)} {RoiID.Value}; ");
            if (LocationSourceID.HasValue) sb.Append($"{nameof(LocationSourceID)} {LocationSourceID.Value}; ");
            if (LocationDestID.HasValue) sb.Append($"{nameof(LocationDestID)} {LocationDestID.Value}; ");
            if (LocationGenericID.HasValue) sb.Append($"{nameof(LocationGenericID)} {LocationGenericID.Value}; ");
            if (WorkOrder != null) sb.Append($"{nameof(WorkOrder)} {WorkOrder}; ");
            if (ParentAffEmpID.HasValue) sb.Append($"{nameof(ParentAffEmpID)} {ParentAffEmpID.Value}; ");
            if (ParentSourceID.HasValue) sb.Append($"{nameof(ParentSourceID)} {ParentSourceID.Value}; ");
            if (ParentDestID.HasValue) sb.Append($"{nameof(ParentDestID)} {ParentDestID.Value}; ");
            if (ParentGroupID.HasValue) sb.Append($"{nameof(ParentGroupID)} {ParentGroupID.Value}; ");
            if (EmployeeId.HasValue) sb.Append($"{nameof(EmployeeId)} {EmployeeId.Value}; ");
            if (AffectedEmployeeId.HasValue) sb.Append($"{nameof(AffectedEmployeeId)} {AffectedEmployeeId.Value}; ");
            if (GroupID.HasValue) sb.Append($"{nameof(GroupID)} {GroupID.Value}; ");
            if (Quantity.HasValue) sb.Append($"{nameof(Quantity)} {Quantity.Value}; ");
            sb.Append($"{nameof(DataType)} {DataType}; ");
            if (DataIDWas.HasValue) sb.Append($"{nameof(DataIDWas)} {DataIDWas.Value}; ");
            if (DataIDIs.HasValue) sb.Append($"{nameof(DataIDIs)} {DataIDIs.Value}; ");
            if (Data != null) sb.Append($"{nameof(Data)} {Data}; ");
            if (SessionID.HasValue) sb.Append($"{nameof(SessionID)} {SessionID.Value}; ");
            if (ProcessID.HasValue) sb.Append($"{nameof(ProcessID)} {ProcessID.Value}; ");
            if (DeviceID.HasValue) sb.Append($"{nameof(DeviceID)} {DeviceID.Value}; ");
            return sb.ToString();
        }
    }
}
