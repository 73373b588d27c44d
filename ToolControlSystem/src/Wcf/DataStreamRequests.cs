/*
 * Defines the data-contract requests a client sends to open a database stream. WcfDbStreamRequest
 * carries a DbStreamDataTypes selector, an optional key and an optional WcfDbEventStreamRequest.
 * Each subclass adds its own filters; the tool-display and employee-update requests fix DataType
 * in their constructors, while the others leave it to the caller. WcfDbEventStreamRequest holds a
 * date range plus one of three filter shapes, chosen by which constructor is used, and it can be
 * copied with Clone, checked with Validate and summarized with LogInfo. The issued-tool lockout
 * request also has a static filter that trims a tool list to active toolbox tools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The KnownType list lets the data-contract serializer carry each of these subclasses where
    /// the declared type is WcfDbStreamRequest; a subclass sent that way without an entry here
    /// fails to serialize.
    /// </summary>
    [DataContract]
    [KnownType(typeof(WcfDbToolQuantityMonitorStreamRequest))]
    [KnownType(typeof(WcfCustomizationStreamRequest))]
    [KnownType(typeof(WcfToolDisplayStreamRequest))]
    [KnownType(typeof(WcfToolDisplay_DropOffCandidate_StreamRequest))]
    [KnownType(typeof(WcfToolDisplay_IssuedToolLockOut_StreamRequest))]
    [KnownType(typeof(WcfEmployeeUpdateStreamRequest))]
    public class WcfDbStreamRequest
    {
        [DataMember]
        public DbStreamDataTypes DataType { get; set; }

        [DataMember]
        public int? DataKey { get; set; }

        [DataMember]
        public WcfDbEventStreamRequest EventData { get; set; }
    }

    /// <summary>
    /// Contains the format for parameters required by GetDtrReportData and GetDbEventLogData.
    /// DTR uses the first constructor exclusively.
    /// </summary>
    [DataContract]
    public class WcfDbEventStreamRequest
    {
        /// <summary>
        /// Leaves every member at its default; Clone starts from this and fills all fields through
        /// an initializer.
        /// </summary>
        public WcfDbEventStreamRequest()
        {
        }

        /// <summary>
        /// Construct for DTR/Limited Access Inquiry
        /// Used exclusively for DTR reports. 
        /// </summary>
        public WcfDbEventStreamRequest(DateTime start, DateTime end, int filterLocationId, Languages language = Languages.English, string displayText = null)
        {
            // The location filter is stored in ObjectID, so ObjectID holds a location id in this
            // mode and an object id in the two forensics modes; IsForensicsMode false is what
            // marks this shape. DeviceLocationID and TargetAction stay null and Drawer stays 0, so
            // LogInfo leaves them out.
            StartTime = start;
            EndTime = end;
            IsForensicsMode = false;
            ObjectType = EventLogDataTypes.Empty;
            ObjectID = filterLocationId;
            // Optional parameters here are ordered language, then displayText, the reverse of the
            // other two constructors, so positional calls must follow each signature.
            Language = language;
            DisplayText = displayText;
        }
        /// <summary>
        /// Construct for General forensics queries.
        /// </summary>
        public WcfDbEventStreamRequest(DateTime start, DateTime end, EventLogDataTypes objectType, 
            int objectId, string displayText = null, Languages language = Languages.English )
        {
            IsForensicsMode = true;
            ObjectType = objectType;
            ObjectID = objectId;
            StartTime = start;
            EndTime = end;
            DisplayText = displayText;
            Language = language;
        }

        /// <summary>
        /// Construct for Tool forensics
        /// </summary>
        public WcfDbEventStreamRequest(DateTime start, DateTime end,
            int toolId, int deviceId, int drawer, LogActions targetAction,
            string displayText = null, Languages language = Languages.English)
        {
            TargetAction = targetAction;
            DeviceLocationID = deviceId;
            IsForensicsMode = true;
            // ObjectType is forced to Tools, so ObjectID holds the tool id; this is the only
            // constructor that sets DeviceLocationID, Drawer and TargetAction.
            ObjectType = EventLogDataTypes.Tools;
            ObjectID = toolId;
            Drawer = drawer;
            StartTime = start;
            EndTime = end;
            DisplayText = displayText;
            Language = language;
        }

        public WcfDbEventStreamRequest Clone()
        {
            // Copies all ten properties, including DisplayText, which serialization would drop;
            // every member is a value type or a string, so the copy can be changed without
            // affecting the source.
            return new WcfDbEventStreamRequest
            {
                StartTime = StartTime,
                EndTime = EndTime,
                Language = Language,
                IsForensicsMode = IsForensicsMode,
                ObjectType = ObjectType,
                ObjectID = ObjectID,
                DeviceLocationID = DeviceLocationID,
                TargetAction = TargetAction,
                DisplayText = DisplayText,
                Drawer = Drawer
            };
        }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public Languages Language { get; set; }

        [DataMember]
        public bool IsForensicsMode { get; set; }

        [DataMember]
        public EventLogDataTypes ObjectType { get; set; }

        [DataMember]
        public int ObjectID { get; set; }

        [DataMember]
        public int? DeviceLocationID { get; set; }

        [DataMember]
        public LogActions? TargetAction { get; set; }

        [DataMember]
        public int Drawer { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so it is not serialized and arrives null on the receiving
        /// side; LogInfo also leaves it out.
        /// </summary>
        public string DisplayText { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(IsForensicsMode)} = {IsForensicsMode}; ");
            sb.Append($"{nameof(ObjectType)} = {ObjectType}; ");
            sb.Append($"{nameof(ObjectID)} = {ObjectID}; ");
            sb.Append($"{nameof(StartTime)} = {StartTime:dd-MM-yyyy}; ");
            sb.Append($"{nameof(EndTime)} = {EndTime:dd-MM-yyyy}; ");
            sb.Append($"{nameof(Language)} = {Language}; ");
            if (DeviceLocationID != null)
            {
                sb.Append($"{nameof(DeviceLocationID)} = {DeviceLocationID.Value}; ");
            }
            if (TargetAction != null)
            {
                sb.Append($"{nameof(TargetAction)} = {TargetAction.Value}; ");
            }
            // Drawer is logged only when positive: Drawer 3 adds "Drawer = 3;", while the default
            // 0 left by the other constructors adds nothing.
            if (Drawer > 0)
            {
                sb.Append($"{nameof(Drawer)} = {Drawer}; ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns one localized message per invalid date and an empty list when both pass; for
        /// example, an unset StartTime and EndTime (both DateTime.MinValue) yield two entries. The
        /// code does not compare the two dates with each other.
        /// </summary>
        public List<string> Validate()
        {
            var results = new List<string>();
            if (!IsValidSqlDate(StartTime))
            {
                results.Add(GUIStrings.DateStart + ": " + GUIStrings.InvalidParameter);
            }
            if (!IsValidSqlDate(EndTime))
            {
                results.Add(GUIStrings.DateEnd + ": " + GUIStrings.InvalidParameter);
            }

            return results;
        }

        private bool IsValidSqlDate(DateTime dateTime)
        {
            // SqlDateTime.MinValue is 1 January 1753, the earliest value SQL Server's datetime
            // type can hold, so any earlier date is rejected.
            return dateTime >= (DateTime)System.Data.SqlTypes.SqlDateTime.MinValue;
        }
    }

    /// <summary>
    /// Nothing in this class sets DataType, so the caller must set it before sending.
    /// </summary>
    [DataContract]
    public class WcfDbToolQuantityMonitorStreamRequest : WcfDbStreamRequest
    {
        [DataMember]
        public int LocationId { get; set; }
        [DataMember]
        public int? MasterToolId { get; set; }
        public WcfDbToolQuantityMonitorStreamRequest()
        {

        }
    }

    [DataContract]
    public class WcfCustomizationStreamRequest : WcfDbStreamRequest
    {
        [DataMember]
        public int? EmployeeId { get; set; }
        [DataMember]
        public int? LocationId { get; set; }
        [DataMember]
        public int? CustomizationId { get; set; }
        public WcfCustomizationStreamRequest()
        {

        }
    }

    [DataContract]
    public class WcfToolDisplayStreamRequest : WcfDbStreamRequest
    {
        public WcfToolDisplayStreamRequest()
        {
            // Setting DataType here also covers both derived tool-display requests, because their
            // constructors run this one first.
            DataType = DbStreamDataTypes.WcfToolDisplay;
        }
    }

    [DataContract]
    public class WcfToolDisplay_DropOffCandidate_StreamRequest : WcfToolDisplayStreamRequest
    {
        public WcfToolDisplay_DropOffCandidate_StreamRequest(int filterByEmployeeId, int requestingEmployeeId)
        {
            FilterByEmployeeId = filterByEmployeeId;
            RequestingEmployeeId = requestingEmployeeId;
        }

        [DataMember]
        public int FilterByEmployeeId { get; set; }

        [DataMember]
        public int RequestingEmployeeId { get; set; }

    }

    [DataContract]
    public class WcfToolDisplay_IssuedToolLockOut_StreamRequest : WcfToolDisplayStreamRequest
    {
        public WcfToolDisplay_IssuedToolLockOut_StreamRequest(int filterByEmployeeId)
        {
            FilterByEmployeeId = filterByEmployeeId;
        }

        [DataMember]
        public int FilterByEmployeeId { get; set; }

        /// <summary>
        /// Given a list of tools, return only those that would show up under Toolbox Tools in a verification report.
        /// Must match similar criteria as the VerificationDataProcessor.
        /// </summary>
        public static List<WcfToolDisplay> FilterByToolboxTools(List<WcfToolDisplay> issuedTools)
        {
            // Every item must have a non-null HomeLocation; only tools whose home is an
            // OpticalToolBox location pass.
            var toolboxTools = issuedTools.Where(it => it.HomeLocation.LocationType == LocationTypes.OpticalToolBox);
            // A null Status list counts as active; a tool is dropped if any of its statuses has
            // ManagedOutOfBox behavior, for example a tool with two statuses, one of them
            // ManagedOutOfBox.
            var activeToolboxTools = toolboxTools.Where(it => it.Status == null || !it.Status.Any(s => s.StatusType.Behavior == StatusTypeBehaviors.ManagedOutOfBox));
            // Returns a new list and leaves the input unchanged; an empty input gives an empty
            // list.
            return activeToolboxTools.ToList();
        }
    }

    [DataContract]
    public class WcfEmployeeUpdateStreamRequest : WcfDbStreamRequest
    {
        [DataMember]
        public string Badge { get; set; }
        public WcfEmployeeUpdateStreamRequest(string badge)
        {
            Badge = badge;
            DataType = DbStreamDataTypes.EmployeeUpdate;
        }

        private WcfEmployeeUpdateStreamRequest()
        {

        }
    }
}
