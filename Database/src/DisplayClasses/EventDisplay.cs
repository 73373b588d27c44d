/*
 * Wraps one event log row for display and for data-contract serialization, with a hot-link menu
 * built from whichever ids the row carries. The constructor copies each argument into a
 * private-set property and marks EventTime as UTC. FilesAvailable is not serialized and is set
 * after construction. GetHotLinkOptions reads FilesAvailable together with the nullable ids and
 * DataType to choose its entries, and returns an empty list unless exactly one item is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace Database.DisplayClasses
{
    [Serializable]
    [DataContract]
    public class EventDisplay : IHotLinkListProvider
    {
        /// <summary>
        /// Positional callers must follow this exact order, which differs from the property order.
        /// For example, roiID follows drawer, and dataIDWas comes before dataIDIs. Null ids mean
        /// the row has no such reference, and GetHotLinkOptions skips them.
        /// </summary>
        public EventDisplay(int eventID, DateTime eventTime, LogActions actionId, string actionName, int? drawer, int? roiID, int? toolID, string partNumber, string toolName, int? locationSourceID, string locationSourceName, int? locationDestinationID, string locationDestinationName, int? locationGenericID, string locationGenericName, string workOrder, int? employeeID, string employeeName, int? affectedEmployeeID, string affectedEmployeeName, int? groupID, string groupName, decimal? quantity, int dataType, int? dataIDWas, int? dataIDIs, string data, int? affEmpParentId, string affEmpParentName, int? locSourceParentId, string locSourceParentName, int? locDestParentId, string locDestParentName, int? groupParentId, string groupParentName, int? sessionID, int? processID, int? deviceID, string dataIdString, int? masterToolId)
        {
            ID = eventID;
            // SpecifyKind only relabels the Kind and keeps the ticks, so a stored 12:00 stays
            // 12:00 UTC. EventTimeLocal then shifts it by the local offset.
            EventTime = DateTime.SpecifyKind(eventTime, DateTimeKind.Utc);
            ActionID = actionId;
            ActionName = actionName;
            Drawer = drawer;
            ToolID = toolID;
            PartNumber = partNumber;
            ToolName = toolName;
            EmployeeID = employeeID;
            EmployeeName = employeeName;
            AffectedEmployeeID = affectedEmployeeID;
            AffectedEmployeeName = affectedEmployeeName;
            LocationSourceID = locationSourceID;
            LocationSourceName = locationSourceName;
            LocationDestID = locationDestinationID;
            LocationDestName = locationDestinationName;
            LocationGenericID = locationGenericID;
            LocationGenericName = locationGenericName;
            WorkOrder = workOrder;
            GroupID = groupID;
            GroupName = groupName;
            Quantity = quantity;
            Data = data;
            DataType = dataType;
            DataIdIs = dataIDIs;
            DataIdWas = dataIDWas;
            LocationDestParentName = locDestParentName;
            LocationSourceParentName = locSourceParentName;
            AffectedEmployeeParentName = affEmpParentName;
            LocationGroupParentName = groupParentName;
            LocationDestParentId = locDestParentId;
            LocationSourceParentId = locSourceParentId;
            AffectedEmployeeParentId = affEmpParentId;
            LocationGroupParentId = groupParentId;
            SessionID = sessionID;
            ProcessID = processID;
            DeviceID = deviceID;
            RoiID = roiID;
            DataIdString = dataIdString;
            MasterToolId = masterToolId;
        }

        /// <summary>
        /// [DataMember] on private-set properties lets the data-contract serializer fill them
        /// during deserialization, while other code can set them only through the constructor.
        /// </summary>
        [DataMember]
        public DateTime EventTime { get; private set; }

        /// <summary>
        /// Not a data member. It is recomputed from EventTime on each read, using the time zone of
        /// the process doing the reading.
        /// </summary>
        public DateTime EventTimeLocal => EventTime.ToLocalTime();

        [DataMember]
        public string ActionName { get; private set; }

        [DataMember]
        public int? Drawer { get; private set; }

        [DataMember]
        public string PartNumber { get; private set; }

        [DataMember]
        public string ToolName { get; private set; }

        [DataMember]
        public string EmployeeName { get; private set; }

        [DataMember]
        public string AffectedEmployeeName { get; private set; }

        [DataMember]
        public string LocationSourceName { get; private set; }

        [DataMember]
        public string LocationDestName { get; private set; }

        [DataMember]
        public string LocationGenericName { get; private set; }

        [DataMember]
        public string WorkOrder { get; private set; }

        [DataMember]
        public string GroupName { get; private set; }

        [DataMember]
        public decimal? Quantity { get; private set; }

        [DataMember]
        public string Data { get; private set; }

        [DataMember]
        public string AffectedEmployeeParentName { get; private set; }

        [DataMember]
        public string LocationSourceParentName { get; private set; }

        [DataMember]
        public string LocationDestParentName { get; private set; }

        [DataMember]
        public string LocationGroupParentName { get; private set; }

        [DataMember]
        public int ID { get; private set; }

        [DataMember]
        public LogActions ActionID { get; private set; }

        [DataMember]
        public int? ToolID { get; private set; }

        [DataMember]
        public int? LocationSourceID { get; private set; }

        [DataMember]
        public int? LocationDestID { get; private set; }

        [DataMember]
        public int? LocationGenericID { get; private set; }

        [DataMember]
        public int? GroupID { get; private set; }

        [DataMember]
        public int? EmployeeID { get; private set; }

        [DataMember]
        public int? AffectedEmployeeID { get; private set; }

        [DataMember]
        public int? RoiID { get; private set; }

        [DataMember]
        public int DataType { get; private set; }

        [DataMember]
        public int? DataIdWas { get; private set; }

        [DataMember]
        public int? DataIdIs { get; private set; }

        [DataMember]
        public int? AffectedEmployeeParentId { get; private set; }

        [DataMember]
        public int? LocationSourceParentId { get; private set; }

        [DataMember]
        public int? LocationDestParentId { get; private set; }

        [DataMember]
        public int? LocationGroupParentId { get; private set; }

        [DataMember]
        public int? SessionID { get; private set; }

        [DataMember]
        public int? ProcessID { get; private set; }

        [DataMember]
        public int? DeviceID { get; private set; }

        [DataMember]
        public string DataIdString { get; private set; }

        [DataMember]
        public int? MasterToolId { get; private set; }

        /// <summary>
        /// Not a data member, so it does not travel with a serialized event. It stays null until
        /// assigned, and a null value adds no signature entry.
        /// </summary>
        public FileTypes[] FilesAvailable { get; set; }

        /// <summary>
        /// Every entry depends on a single selection. Within that branch, each block adds entries
        /// only when its id or condition is present, in this order: tool actions, DataType-specific
        /// ids, group, employee, affected employee, source, destination, then signature.
        /// </summary>
        public List<HotLinkOption> GetHotLinkOptions(bool isSingleSelection)
        {
            var hotLinkOptions = new List<HotLinkOption>();
            if (isSingleSelection)
            {
                // A tool id yields five entries: SystemGroup plus the Transfer, Maintenance,
                // Calibration and Verification groups.
                if (ToolID.HasValue)
                {
                    hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.SystemGroup, HotLinkObjectTypes.Tool, ToolID.Value));
                    hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.Transfer, HotLinkObjectTypes.Tool, ToolID.Value));
                    hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.Maintenance, HotLinkObjectTypes.Tool, ToolID.Value));
                    hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.Calibration, HotLinkObjectTypes.Tool, ToolID.Value));
                    hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.Verification, HotLinkObjectTypes.Tool, ToolID.Value));
                }
                // For DataType 7, DataIdIs and DataIdWas become MasterTool entries. Null and
                // non-positive values drop out, because a lifted comparison with null is false,
                // and equal values appear once. For example, Is=5 with Was=5 gives one entry, and
                // Is=5 with Was=null also gives one.
                if (DataType == 7)
                {
                    hotLinkOptions.AddRange(new int?[] { DataIdIs, DataIdWas }.Where(mt => mt > 0).Distinct().Select(mt => new HotLinkOption(HotLinkMenuGroupTypes.SystemGroup, HotLinkObjectTypes.MasterTool, mt.Value, 1)));
                }
                else if (DataType == 24)
                {
                    // For DataType 24, the same filter runs three times, giving each distinct
                    // positive id a PartNumber entry in SystemGroup, Maintenance and Calibration.
                    // For example, Is=3 with Was=8 yields six entries, two per group.
                    hotLinkOptions.AddRange(new int?[] { DataIdIs, DataIdWas }.Where(ptid => ptid > 0).Distinct().Select(ptid => new HotLinkOption(HotLinkMenuGroupTypes.SystemGroup, HotLinkObjectTypes.PartNumber, ptid.Value)));
                    hotLinkOptions.AddRange(new int?[] { DataIdIs, DataIdWas }.Where(ptid => ptid > 0).Distinct().Select(ptid => new HotLinkOption(HotLinkMenuGroupTypes.Maintenance, HotLinkObjectTypes.PartNumber, ptid.Value)));
                    hotLinkOptions.AddRange(new int?[] { DataIdIs, DataIdWas }.Where(ptid => ptid > 0).Distinct().Select(ptid => new HotLinkOption(HotLinkMenuGroupTypes.Calibration, HotLinkObjectTypes.PartNumber, ptid.Value)));
                }

                if (GroupID.HasValue)
                {
                    // The group id becomes a plain HotLinkOption with the Location object type,
                    // not a LocationHotLinkOption.
                    hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.SystemGroup, HotLinkObjectTypes.Location, GroupID.Value));
                }
                if (EmployeeID.HasValue)
                {
                    hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.SystemGroup, HotLinkObjectTypes.Employee, EmployeeID.Value));
                }
                if (AffectedEmployeeID.HasValue)
                {
                    hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.SystemGroup, HotLinkObjectTypes.Employee, AffectedEmployeeID.Value));
                }
                if (LocationSourceID.HasValue)
                {
                    // Source and destination pass their id as both LocationHotLinkOption
                    // arguments, so a row with both gets two separate location entries.
                    hotLinkOptions.Add(new LocationHotLinkOption(HotLinkMenuGroupTypes.SystemGroup, LocationSourceID.Value, LocationSourceID.Value));
                }
                if (LocationDestID.HasValue)
                {
                    hotLinkOptions.Add(new LocationHotLinkOption(HotLinkMenuGroupTypes.SystemGroup, LocationDestID.Value, LocationDestID.Value));
                }

                // The null-conditional call with == true treats a null FilesAvailable as having no
                // signature file.
                if (FilesAvailable?.Contains(FileTypes.EmployeeSignature) == true)
                {
                    hotLinkOptions.Add(new EmployeeSignatureHotLinkOption(HotLinkMenuGroupTypes.SystemGroup, SessionID, LocationSourceID.Value, DeviceID, LocationDestID.Value));
                }
            }
            // When isSingleSelection is false, nothing was added and the list is empty.
            return hotLinkOptions;
        }
    }
}
