/*
 * Stores, reads, filters and deletes rows of the EventLog table through one DbConnection, with
 * DalFactory building the engine-specific commands and parameters. Writes enter through
 * AddEventLog for one event or AddEventLogs for a list. Both first fill in missing parent-location
 * and process fields on the WcfEventLog objects, and they resolve pocket drawer and ROI in the
 * insert SQL for single events or in C# for lists. The service-database flag decides whether
 * pockets or process IDs are looked up at all. Raw reads map rows back to WcfEventLog by column
 * name, while display reads join in names and read them by the fixed positions in the DISPLAY_
 * constants, filtered by location or by object. Batch methods let a caller fetch up to 100 rows,
 * mark them complete and delete them by ID or date.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Database.DisplayClasses;
using Database.Getters;
using ToolControlSystem;
using ToolControlSystem.EventLog;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace Database.Update
{
    /// <summary>
    /// Every instance method runs its commands on the connection given to the constructor. Between
    /// calls the class keeps no state other than that connection and two flags.
    /// </summary>
    public class EventLogDb : IDbUpdaterBulk<WcfEventLog>
    {
        /// <summary>
        /// Passed to every DalFactory command and to the getter and helper Db objects created
        /// during the lookups.
        /// </summary>
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// When false, events flagged NeedsPocketLookup get their pocket resolved, inside the
        /// INSERT SQL by AddEventLog and in C# by AddEventLogs, and process IDs are left alone.
        /// When true, no pocket lookup is done, but HandleDeferredProcessLookup fills missing
        /// process IDs.
        /// </summary>
        private readonly bool mIsServiceDb;

        /// <summary>
        /// Zero-based column positions in the result of DisplaySelectQuery, read by
        /// ExtractDisplayFromDataReader. Each must match the order of that SELECT list, so a column
        /// inserted there shifts every constant after it. DISPLAY_DATA_TYPE (24) also sizes the
        /// GetParameters array.
        /// </summary>
        private const int DISPLAY_EVENT_ID = 0;
        private const int DISPLAY_EVENT_TIME = 1;
        private const int DISPLAY_ACTION_ID = 2;
        private const int DISPLAY_TOOL_ID = 3;
        private const int DISPLAY_PART_NUMBER = 4;
        private const int DISPLAY_PART_NAME= 5;
        private const int DISPLAY_DRAWER = 6;
        private const int DISPLAY_ROI_ID = 7;
        private const int DISPLAY_LOC_SOURCE_ID = 8;
        private const int DISPLAY_LOC_SOURCE_NAME = 9;
        private const int DISPLAY_LOC_DEST_ID = 10;
        private const int DISPLAY_LOC_DEST_NAME = 11;
        private const int DISPLAY_LOC_GEN_ID = 12;
        private const int DISPLAY_LOC_GEN_NAME = 13;
        private const int DISPLAY_WORK_ORDER = 14;
        private const int DISPLAY_PARENT_AFF_EMP_ID = 15;
        private const int DISPLAY_PARENT_SRC_LOC_ID = 16;
        private const int DISPLAY_PARENT_DST_LOC_ID = 17;
        private const int DISPLAY_EMPLOYEE_ID = 18;
        private const int DISPLAY_EMPLOYEE_NAME = 19;
        private const int DISPLAY_AFFECTED_ID = 20;
        private const int DISPLAY_AFFECTED_NAME = 21;
        private const int DISPLAY_GROUP_ID = 22;
        private const int DISPLAY_GROUP_NAME = 23;
        private const int DISPLAY_DATA_TYPE = 24;
        private const int DISPLAY_DATA_ID_WAS = 25;
        private const int DISPLAY_DATA_ID_IS = 26;
        private const int DISPLAY_DATA = 27;
        private const int DISPLAY_ACTION_STRING= 28;
        private const int DISPLAY_AFF_EMP_PARENT_NAME = 29;
        private const int DISPLAY_PARENT_SRC_LOC_NAME = 30;
        private const int DISPLAY_PARENT_DST_LOC_NAME = 31;
        private const int DISPLAY_PARENT_GRP_LOC_ID = 32;
        private const int DISPLAY_PARENT_GRP_LOC_NAME = 33;
        private const int DISPLAY_QUANTITY = 34;
        private const int DISPLAY_SESSIONID = 35;
        private const int DISPLAY_PROCESSID = 36;
        private const int DISPLAY_DEVICEID = 37;
        private const int DISPLAY_DATA_ID_STRING = 38;
        private const int DISPLAY_MASTER_TOOL_ID = 39;

        /// <summary>
        /// GetValidWorkOrder cuts longer work orders to this length before both the single and the
        /// bulk insert.
        /// </summary>
        public const int WORK_ORDER_MAX_LENGTH = 50;

        /// <summary>
        /// Rows older than this are outdated: the service's history retention (its default
        /// AutoClearHistoryDays) would already have cleared them.
        /// </summary>
        public const int OUTDATED_ENTRY_DAYS = 365;
        /// <summary>
        /// Set once by the constructor and checked at the start of every GetNextBatch call.
        /// </summary>
        private readonly bool mPurgeOutdatedEntries;

        /// <param name="purgeOutdatedEntries">GetNextBatch first deletes the outdated rows (older than OUTDATED_ENTRY_DAYS).</param>
        public EventLogDb(DbConnection dbConnection, bool isServiceDb = false, bool purgeOutdatedEntries = false)
        {
            // The connection is stored as given; no command runs until a method is called.
            mDbConnection = dbConnection;
            mIsServiceDb = isServiceDb;
            mPurgeOutdatedEntries = purgeOutdatedEntries;
        }

        public void AddEventLog(WcfEventLog eventLog)
        {
            // The pocket lookup goes into the SQL only on a non-service database and only for
            // events flagged NeedsPocketLookup. Otherwise the plain VALUES form is used, and
            // Drawer and RoiID are stored as the event holds them.
            var needsPocketLookupOnService = !mIsServiceDb && eventLog.NeedsPocketLookup;

            // Parent and process fields are filled on the event object before GetParameters reads
            // it, so the inserted row carries them. A null tree db is passed, so one is created
            // inside only if a parent location is needed.
            HandleDeferredParentLookups(eventLog, null);
            HandleDeferredProcessLookup(eventLog, null);

            // The INSERT is built in one of two shapes. The plain shape is INSERT ... VALUES
            // (@eventTime, ...). The lookup shape is INSERT ... SELECT @eventTime, ... FROM Tools
            // t, left-joined to the tool's own pocket and, through ToolsParentChild, to its top
            // parent's pocket. There Drawer becomes the first non-null of p.drawer, parentP.drawer
            // and @drawer, and RoiID the first non-null of p.RoiID and parentP.RoiID. Because of
            // WHERE t.ID = @toolID, the lookup shape inserts a row only when that tool exists. The
            // column list and the value list must stay in the same order.
            using (var dbCommand = DalFactory.GetDbCommand(
                @"
INSERT INTO EventLog
(
  EventTime,
  ActionID,
  ToolID,
  Drawer,
  RoiID,
  LocationSourceID,
  LocationDestID,
  LocationGenericID,
  WorkOrder,
  ParentAffEmpID,
  ParentSourceID,
  ParentDestID,
  ParentGroupID,
  GroupID,
  EmployeeID,
  AffectedEmployeeID,
  Quantity,
  DataType,
  DataIdWas,
  DataIdIs,
  Data,
  SessionID,
  ProcessID,
  DeviceID
)
" + DalFactory.OutputInsertedValue("ID") + @"
" + (!needsPocketLookupOnService ? " VALUES (" : " SELECT")
+ @"
  @eventTime,
  @actionID,
  @toolID,
  -- don't overwrite drawer if the pocket is not found
  -- ... we put non-drawer values here (like hub compartment #)
  " + (!needsPocketLookupOnService ? "@drawer, " : "COALESCE(p.drawer, parentP.drawer, @drawer), ")
  + @"
  " + (!needsPocketLookupOnService ? "@roiID, " : "COALESCE(p.RoiID, parentP.RoiID), ")
  + @"
  @locationSourceID,
  @locationDestID,
  @locationGenericID,
  @workOrder,
  @parentAffEmpID,
  @parentSourceID,
  @parentDestID,
  @parentGroupID,
  @groupID,
  @employeeID,
  @affectedEmployeeID,
  @quantity,
  @dataType,
  @dataIDWas,
  @dataIDIs,
  @data,
  @sessionID,
  @processID,
  @deviceID
  " + (!needsPocketLookupOnService ? ")" :
      @"
    FROM Tools t
    LEFT JOIN Pockets p ON p.ID = t.PocketID
    LEFT JOIN ToolsParentChild tpc ON tpc.ChildId = t.ID
    LEFT JOIN Tools parentT ON parentT.ID = tpc.TopParentId
    LEFT JOIN Pockets parentP ON parentP.ID = parentT.PocketID
    WHERE t.ID = @toolID
  ") + @"
;
" + DalFactory.SELECT_LAST_INSERTED_ROW, mDbConnection))
            {
                // GetParameters supplies every placeholder of both shapes, including @roiID, which
                // the lookup shape does not reference.
                dbCommand.Parameters.AddRange(GetParameters(eventLog));

                // The scalar result of DalFactory's output clause or last-row select is the new
                // identity, written back so the caller's object carries its database ID.
                eventLog.ID = Convert.ToInt32(dbCommand.ExecuteScalar());
            }
        }

        /// <summary>
        /// Builds one parameter per placeholder in AddEventLog's INSERT. Each null nullable field
        /// becomes DBNull.Value, so that column is stored as NULL, and the work order is cut to
        /// WORK_ORDER_MAX_LENGTH. It is public and static, so other commands that use the same
        /// placeholder names can reuse it.
        /// </summary>
        public static DbParameter[] GetParameters(WcfEventLog eventLog)
        {
            // DISPLAY_DATA_TYPE is 24, the number of slots filled below at indices 0 through 23,
            // so adding a parameter needs a larger array.
            DbParameter[] paramsArray = new DbParameter[DISPLAY_DATA_TYPE];

            paramsArray[0] = DalFactory.GetDbParameter("@eventTime", SqlDbType.DateTime, eventLog.EventTime);
            // The action enum is stored as its integer value, the same value
            // ReadEventLogFromSqlDataReader casts back to LogActions.
            paramsArray[1] = DalFactory.GetDbParameter("@actionID", SqlDbType.Int, (int)eventLog.Action);
            paramsArray[2] = DalFactory.GetDbParameter("@toolID", SqlDbType.Int, eventLog.ToolId.HasValue ? eventLog.ToolId.Value : (object)DBNull.Value);
            paramsArray[3] = DalFactory.GetDbParameter("@drawer", SqlDbType.Int, eventLog.Drawer.HasValue ? eventLog.Drawer.Value : (object)DBNull.Value);
            paramsArray[4] = DalFactory.GetDbParameter("@locationSourceID", SqlDbType.Int, eventLog.LocationSourceID.HasValue ? eventLog.LocationSourceID.Value : (object)DBNull.Value);
            paramsArray[5] = DalFactory.GetDbParameter("@locationDestID", SqlDbType.Int, eventLog.LocationDestID.HasValue ? eventLog.LocationDestID.Value : (object)DBNull.Value);
            paramsArray[6] = DalFactory.GetDbParameter("@locationGenericID", SqlDbType.Int, eventLog.LocationGenericID.HasValue ? eventLog.LocationGenericID.Value : (object)DBNull.Value);
            paramsArray[7] = DalFactory.GetDbParameter("@workOrder", SqlDbType.NVarChar, GetValidWorkOrder(eventLog.WorkOrder) ?? (object)DBNull.Value);
            paramsArray[8] = DalFactory.GetDbParameter("@parentAffEmpID", SqlDbType.Int, eventLog.ParentAffEmpID.HasValue ? eventLog.ParentAffEmpID.Value : (object)DBNull.Value);
            paramsArray[9] = DalFactory.GetDbParameter("@parentSourceID", SqlDbType.Int, eventLog.ParentSourceID.HasValue ? eventLog.ParentSourceID.Value : (object)DBNull.Value);
            paramsArray[10] = DalFactory.GetDbParameter("@parentDestID", SqlDbType.Int, eventLog.ParentDestID.HasValue ? eventLog.ParentDestID.Value : (object)DBNull.Value);
            paramsArray[11] = DalFactory.GetDbParameter("@parentGroupID", SqlDbType.Int, eventLog.ParentGroupID.HasValue ? eventLog.ParentGroupID.Value : (object)DBNull.Value);
            paramsArray[12] = DalFactory.GetDbParameter("@groupID", SqlDbType.Int, eventLog.GroupID.HasValue ? eventLog.GroupID.Value : (object)DBNull.Value);
            paramsArray[13] = DalFactory.GetDbParameter("@employeeID", SqlDbType.Int, eventLog.EmployeeId.HasValue ? eventLog.EmployeeId.Value : (object)DBNull.Value);
            paramsArray[14] = DalFactory.GetDbParameter("@affectedEmployeeID", SqlDbType.Int, eventLog.AffectedEmployeeId.HasValue ? eventLog.AffectedEmployeeId.Value : (object)DBNull.Value);
            paramsArray[15] = DalFactory.GetDbParameter("@quantity", SqlDbType.Decimal, eventLog.Quantity.HasValue ? eventLog.Quantity.Value : (object)DBNull.Value);
            // DataType is passed without a null check; both readers below convert it back without
            // one as well.
            paramsArray[16] = DalFactory.GetDbParameter("@dataType", SqlDbType.Int, eventLog.DataType);
            paramsArray[17] = DalFactory.GetDbParameter("@dataIDWas", SqlDbType.Int, eventLog.DataIDWas.HasValue ? eventLog.DataIDWas.Value : (object)DBNull.Value);
            paramsArray[18] = DalFactory.GetDbParameter("@dataIDIs", SqlDbType.Int, eventLog.DataIDIs.HasValue ? eventLog.DataIDIs.Value : (object)DBNull.Value);
            paramsArray[19] = DalFactory.GetDbParameter("@data", SqlDbType.NVarChar, eventLog.Data ?? (object)DBNull.Value);
            paramsArray[20] = DalFactory.GetDbParameter("@roiID", SqlDbType.Int, eventLog.RoiID.HasValue ? eventLog.RoiID.Value : (object)DBNull.Value);
            paramsArray[21] = DalFactory.GetDbParameter("@sessionID", SqlDbType.Int, eventLog.SessionID.HasValue ? eventLog.SessionID.Value : (object)DBNull.Value);
            paramsArray[22] = DalFactory.GetDbParameter("@processID", SqlDbType.Int, eventLog.ProcessID.HasValue ? eventLog.ProcessID.Value : (object)DBNull.Value);
            paramsArray[23] = DalFactory.GetDbParameter("@deviceID", SqlDbType.Int, eventLog.DeviceID.HasValue ? eventLog.DeviceID.Value : (object)DBNull.Value);
            return paramsArray;
        }

        /// <summary>
        /// Bulk counterpart of AddEventLog. It completes the derived fields on each event in place,
        /// then hands the whole list to a single bulk insert without IDs, so the database assigns
        /// them. The ID properties of the passed objects are not set afterwards.
        /// </summary>
        public void AddEventLogs(List<WcfEventLog> events)
        {
            // On a non-service database the pocket lookup happens here in C#, because the bulk
            // insert cannot use AddEventLog's join shape.
            if (!mIsServiceDb)
            {
                var pocketGetter = new WcfPocketGetter(mDbConnection, null, null);

                foreach (var l in events.Where(l => l.NeedsPocketLookup))
                {
                    // The tool's own pocket is tried first, then a pocket found through a kit
                    // child; either result may be null.
                    var pocket = pocketGetter.GetByToolId(l.ToolId.Value) ?? pocketGetter.GetByKitChildToolId(l.ToolId.Value);
                    // Drawer keeps its current value when no pocket is found, but RoiID is
                    // overwritten with null in that case. For example, Drawer 3 with no pocket
                    // leaves Drawer 3 and RoiID null, while a pocket in drawer 5 with ROI 12 gives
                    // Drawer 5 and RoiID 12.
                    l.Drawer = pocket?.Drawer ?? l.Drawer;
                    l.RoiID = pocket?.ROIID;
                }
            }

            // Parent lookups run before the process lookups, and both run before the bulk insert,
            // so the DataTable rows are built from completed events.
            HandleDeferredParentLookups(events);
            foreach (var l in events)
            {
                // Returns at once unless this is the service database and the event has no
                // ProcessID yet.
                HandleDeferredProcessLookup(l, null);
            }
            // With includeId false the DataTable has no ID column.
            Add(events, false);
        }

        /// <summary>
        /// Runs the per-event parent lookup for each event in list order.
        /// </summary>
        private void HandleDeferredParentLookups(List<WcfEventLog> events)
        {
            LocationTreeDb treeDb = null;
            foreach (var log in events)
            {
                HandleDeferredParentLookups(log, treeDb);
            }
        }

        /// <summary>
        /// Fills only fields that are still null, so values set by the caller are never replaced.
        /// Order matters: a missing LocationSourceID is first taken from the tool's home location,
        /// and that new value then feeds the ParentSourceID lookup below.
        /// </summary>
        private void HandleDeferredParentLookups(WcfEventLog log, LocationTreeDb treeDb)
        {
            // For a tool event with no source, the tool's home location stands in as the source.
            if (log.ToolId != null && log.LocationSourceID == null)
            {
                // A new WcfToolGetter is created for each event that needs one. The tool row must
                // exist, since its HomeLocationID is read directly.
                var toolGetter = new WcfToolGetter(mDbConnection, null, null);
                var tool = toolGetter.GetByPrimaryKey(log.ToolId.Value);
                log.LocationSourceID = tool.HomeLocationID;
            }

            // Local helper that creates the LocationTreeDb on first use and keeps it in the treeDb
            // parameter, so the source and destination lookups for one event share it. A result of
            // -1 from GetParentLocationLoggingForLocationId becomes null, meaning no parent.
            int? ParentSourceIDCheck(int child)
            {
                if (treeDb == null)
                {
                    treeDb = new LocationTreeDb(mDbConnection);
                }

                var parentSourceId = treeDb.GetParentLocationLoggingForLocationId(child);
                return parentSourceId == -1 ? (int?)null : parentSourceId;
            }

            // Source and destination parents both come from the location tree. Employee and group
            // parents below come instead from the home location of the employee or group row.
            if (log.LocationSourceID != null && log.ParentSourceID == null)
            {
                log.ParentSourceID = ParentSourceIDCheck(log.LocationSourceID.Value);
            }

            if (log.LocationDestID != null && log.ParentDestID == null)
            {
                log.ParentDestID = ParentSourceIDCheck(log.LocationDestID.Value);
            }

            // The affected employee's home location becomes ParentAffEmpID. A new
            // WcfEmployeeGetter is created for each such event, and the employee row must exist.
            if (log.AffectedEmployeeId != null && log.ParentAffEmpID == null)
            {
                var empGetter = new WcfEmployeeGetter(mDbConnection, null, null);
                var employee = empGetter.GetByPrimaryKey(log.AffectedEmployeeId.Value);
                log.ParentAffEmpID = employee.HomeLocationId;
            }

            // The group's home location becomes ParentGroupID when the event has a group but no
            // parent yet; the group row must exist.
            if (log.GroupID != null && log.ParentGroupID == null)
            {
                var group = new WcfGroupGetter(mDbConnection, null, null).GetByPrimaryKey(log.GroupID.Value);
                log.ParentGroupID = group.HomeLocationId;
            }
        }

        /// <summary>
        /// Fills ProcessID only on the service database and only while it is still null. Tool
        /// events are matched by tool ID and event time. Personal-tool events with no ToolId are
        /// matched by the personal tool ID in DataIDIs, falling back to DataIDWas and then -1.
        /// Other events keep a null ProcessID. The ToolProcessHistoryDb is created lazily, so
        /// events that return early never create one.
        /// </summary>
        private void HandleDeferredProcessLookup(WcfEventLog log, ToolProcessHistoryDb tphDb)
        {
            if (!mIsServiceDb || log.ProcessID.HasValue)
            {
                return; // don't need to look up anything
            }

            // ToolId takes priority over DataType: an event with a tool ID uses the tool lookup
            // even when its DataType is PersonalToolId.
            if (log.ToolId != null)
            {
                // lookup process on tool event, barcode events don't have process id to populate log
                log.ProcessID = InitializeToolProcessHistoryDb().GetIdForToolEvent(log.ToolId.Value, log.EventTime);
            }
            else if (log.DataType == EventLogDataTypes.PersonalToolId)
            {
                // Lookup process on personal tool event
                log.ProcessID = InitializeToolProcessHistoryDb().GetIdForPersonalToolEvent(
                    log.DataIDIs ?? log.DataIDWas ?? -1, log.EventTime);
            }

            // Reuses the tphDb argument when one was passed; otherwise it creates one on the first
            // call and stores it in the parameter for the rest of this call.
            ToolProcessHistoryDb InitializeToolProcessHistoryDb()
            {
                if (tphDb == null)
                {
                    tphDb = new ToolProcessHistoryDb(mDbConnection);
                }

                return tphDb;
            }
        }

        /// <summary>
        /// Bulk-inserts the events with their existing IDs copied into the ID column and runs none
        /// of the derived-field lookups, so the caller supplies complete events.
        /// </summary>
        public void Add(List<WcfEventLog> events)
        {
            Add(events, true);
        }

        /// <summary>
        /// Copies the events into a DataTable whose column names are the EventLog column names,
        /// then passes it to DalFactory.BulkInsert in one call. With includeId true the table
        /// starts with an ID column and each row starts with the event's ID. Otherwise the table
        /// has 24 columns and the ID is left to the database.
        /// </summary>
        private void Add(List<WcfEventLog> events, bool includeId)
        {
            using (var dt = new DataTable())
            {
                if (includeId)
                {
                    dt.Columns.Add("ID", typeof(int));
                }

                // DataRowCollection.Add fills columns by position, so the value order in both
                // Rows.Add calls below must match this column order exactly. Here GroupID follows
                // AffectedEmployeeID, unlike in the AddEventLog INSERT list.
                dt.Columns.Add("EventTime", typeof(DateTime));
                dt.Columns.Add("ActionID", typeof(int));
                dt.Columns.Add("ToolID", typeof(int));
                dt.Columns.Add("Drawer", typeof(int));
                dt.Columns.Add("RoiID", typeof(int));
                dt.Columns.Add("LocationSourceID", typeof(int));
                dt.Columns.Add("LocationDestID", typeof(int));
                dt.Columns.Add("LocationGenericID", typeof(int));
                dt.Columns.Add("WorkOrder", typeof(string));
                dt.Columns.Add("ParentAffEmpID", typeof(int));
                dt.Columns.Add("ParentSourceID", typeof(int));
                dt.Columns.Add("ParentDestID", typeof(int));
                dt.Columns.Add("ParentGroupID", typeof(int));
                dt.Columns.Add("EmployeeID", typeof(int));
                dt.Columns.Add("AffectedEmployeeID", typeof(int));
                dt.Columns.Add("GroupID", typeof(int));
                dt.Columns.Add("Quantity", typeof(decimal));
                dt.Columns.Add("DataType", typeof(int));
                dt.Columns.Add("DataIdWas", typeof(int));
                dt.Columns.Add("DataIdIs", typeof(int));
                dt.Columns.Add("Data", typeof(string));
                dt.Columns.Add("SessionID", typeof(int));
                dt.Columns.Add("ProcessID", typeof(int));
                dt.Columns.Add("DeviceID", typeof(int));

                // Each event becomes one row. An empty list gives an empty table, which is still
                // passed to BulkInsert.
                for (var x = 0; x < events.Count; x++)
                {
                    if (includeId)
                    {
                        // The two branches differ only in the leading ID value, so a column added
                        // above needs its value added to both.
                        dt.Rows.Add(
                            events[x].ID,
                            events[x].EventTime,
                            (int) events[x].Action,
                            events[x].ToolId,
                            events[x].Drawer,
                            events[x].RoiID,
                            events[x].LocationSourceID,
                            events[x].LocationDestID,
                            events[x].LocationGenericID,
                            GetValidWorkOrder(events[x].WorkOrder),
                            events[x].ParentAffEmpID,
                            events[x].ParentSourceID,
                            events[x].ParentDestID,
                            events[x].ParentGroupID,
                            events[x].EmployeeId,
                            events[x].AffectedEmployeeId,
                            events[x].GroupID,
                            events[x].Quantity,
                            events[x].DataType,
                            events[x].DataIDWas,
                            events[x].DataIDIs,
                            events[x].Data,
                            events[x].SessionID,
                            events[x].ProcessID,
                            events[x].DeviceID
                            );
                    }
                    else
                    {
                        dt.Rows.Add(
                            events[x].EventTime,
                            (int) events[x].Action,
                            events[x].ToolId,
                            events[x].Drawer,
                            events[x].RoiID,
                            events[x].LocationSourceID,
                            events[x].LocationDestID,
                            events[x].LocationGenericID,
                            GetValidWorkOrder(events[x].WorkOrder),
                            events[x].ParentAffEmpID,
                            events[x].ParentSourceID,
                            events[x].ParentDestID,
                            events[x].ParentGroupID,
                            events[x].EmployeeId,
                            events[x].AffectedEmployeeId,
                            events[x].GroupID,
                            events[x].Quantity,
                            events[x].DataType,
                            events[x].DataIDWas,
                            events[x].DataIDIs,
                            events[x].Data,
                            events[x].SessionID,
                            events[x].ProcessID,
                            events[x].DeviceID
                            );
                    }
                }

                // The table name and the DataTable's column names go to DalFactory together.
                DalFactory.BulkInsert(mDbConnection, "EventLog", dt);
            }
        }

        /// <summary>
        /// Returns at most 100 EventLog rows as WcfEventLog objects, after first deleting rows
        /// older than OUTDATED_ENTRY_DAYS when the constructor asked for purging. With
        /// completedAutomationsOnly true, only rows marked by SetAutomationComplete qualify.
        /// Reading neither removes nor marks rows, so repeated calls draw from the same set until
        /// rows are deleted, for example by DeleteIdAndBelow.
        /// </summary>
        public List<WcfEventLog> GetNextBatch(bool completedAutomationsOnly = false)
        {
            if (mPurgeOutdatedEntries)
            {
                // The cutoff is DateTime.UtcNow minus 365 days, a UTC time. A call made at noon
                // UTC deletes every row stamped before noon 365 days earlier. The purge runs on
                // every call, not only once.
                using (var purge = DalFactory.GetDbCommand("DELETE FROM EventLog WHERE EventTime < @outdated", mDbConnection))
                {
                    purge.Parameters.Add(DalFactory.GetDbParameter("@outdated", SqlDbType.DateTime, DateTime.UtcNow.AddDays(-OUTDATED_ENTRY_DAYS)));
                    purge.ExecuteNonQuery();
                }
            }
            // Text handed to DalFactory.SelectTop, which places the row limit in the engine's
            // syntax; the ?? "" below covers a null return.
            string selectTop = "* FROM EventLog";

            if (completedAutomationsOnly)
            {
                // 1 is the value SetAutomationComplete writes.
                selectTop += " WHERE AutomationComplete = 1";
            }

            using (var dbCommand =
                DalFactory.GetDbCommand(DalFactory.SelectTop(selectTop, "100") ?? "", mDbConnection))
            {
                using (var dr = dbCommand.ExecuteReader())
                {
                    var retVal = new List<WcfEventLog>();

                    // Each row is mapped by ReadEventLogFromSqlDataReader, which reads every
                    // EventLog column that SELECT * returns.
                    while (dr.Read())
                        retVal.Add(ReadEventLogFromSqlDataReader(dr));

                    return retVal;
                }
            }
        }

        /// <summary>
        /// Returns up to 100 rows whose automation is not yet marked complete. Under SQL comparison
        /// rules, a row whose AutomationComplete is NULL fails the &lt;&gt; 1 test and is not
        /// returned.
        /// </summary>
        public List<WcfEventLog> GetNextAutomationBatch()
        {
            using (var dbCommand =
                DalFactory.GetDbCommand(
                    DalFactory.SelectTop("* FROM EventLog " +
                                             " WHERE AutomationComplete <> 1", "100") ?? "", mDbConnection))
            {
                using (var dr = dbCommand.ExecuteReader())
                {
                    var retVal = new List<WcfEventLog>();

                    while (dr.Read())
                        retVal.Add(ReadEventLogFromSqlDataReader(dr));

                    return retVal;
                }
            }
        }

        /// <summary>
        /// Sets AutomationComplete to 1 on the one row with that ID. This moves the row out of
        /// GetNextAutomationBatch results, into GetNextBatch(true) results, and past the
        /// incomplete-row check in IsAnyServiceUpdates. An ID with no row updates nothing.
        /// </summary>
        public void SetAutomationComplete(int targetId)
        {
            using (var dbCommand =
                DalFactory.GetDbCommand(
                    @"UPDATE EventLog
                SET
                    AutomationComplete = 1

                WHERE EventLog.ID = @targetId", mDbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, targetId));

                dbCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts all rows, or with maxDate only those strictly earlier than it. When no date is
        /// given the parameter list stays empty, so AddRange adds nothing.
        /// </summary>
        public int GetCount(DateTime? maxDate = null)
        {
            var maxDateClause = string.Empty;

            var maxDateParameters = new List<DbParameter>();

            if (maxDate != null)
            {
                maxDateClause = "WHERE EventTime < @maxDate";
                maxDateParameters.Add(DalFactory.GetDbParameter("@maxDate", SqlDbType.DateTime, maxDate));
            }

            using (var dbCommand = DalFactory.GetDbCommand(
                @"SELECT COUNT(ID) FROM EventLog " + maxDateClause,
                mDbConnection))
            {
                dbCommand.Parameters.AddRange(maxDateParameters.ToArray());

                // The unboxing cast requires the scalar to be a boxed int.
                return (int) dbCommand.ExecuteScalar();
            }
        }

        /// <summary>
        /// Deletes every row whose ID is at most targetId, not only the one row: targetId 250
        /// removes every row with ID 250 or lower.
        /// </summary>
        public void DeleteIdAndBelow(int targetId)
        {
            using (var dbCommand =
                DalFactory.GetDbCommand(
                    @"DELETE FROM EventLog WHERE ID <= @targetId", mDbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, targetId));

                dbCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes all rows older than maxDate in chunks of batchSize, reports the running total
        /// through updateCallback after each chunk, and returns the total. The loop stops after the
        /// first chunk that deletes fewer than batchSize rows. With 9000 old rows the chunks are
        /// 4000, 4000 and 1000, the callbacks see 4000, 8000 and 9000, and 9000 is returned.
        /// Exactly 8000 rows need a third chunk that deletes 0, so the callback sees 8000 twice.
        /// </summary>
        public int DeleteByMaxDate(DateTime maxDate, Action<int> updateCallback = null)
        {
            // DELETE TOP(n) and @@ROWCOUNT are SQL Server syntax, so other engines are refused
            // before any command is built.
            if (DalFactory.SQLEngine != DalFactory.SQLEngineType.SQLServer)
            {
                throw new NotSupportedException("SQL ONLY!");
            }

            var batchSize = 4000;
            // batchSize is written into the SQL text and maxDate goes in as a parameter; the loop
            // runs this same command object repeatedly.
            using (var dbCommand = DalFactory.GetDbCommand(
                $@"
                DELETE TOP({batchSize}) FROM EventLog WHERE EventTime < @maxDate;
                SELECT @@ROWCOUNT
            ", mDbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@maxDate", SqlDbType.DateTime, maxDate));

                var keepRunning = true;
                var total = 0;
                while (keepRunning)
                {
                    // Each run deletes up to batchSize more rows, and SELECT @@ROWCOUNT returns
                    // how many that DELETE removed.
                    var count = (int) dbCommand.ExecuteScalar();
                    total += count;
                    updateCallback?.Invoke(total);
                    keepRunning = count >= batchSize;
                }

                return total;
            }
        }

        /// <summary>
        /// Reports, as flags starting from None, which kinds of pending data this database holds.
        /// Each check asks for a single row, and ExecuteScalar returns null when none matches. An
        /// incomplete EventLog row sets EventLog and PendingUpdates. Failing that, any EventLog
        /// row, or else any PendingUpdates row, sets PendingUpdates alone. A FileTransferRequests
        /// row adds FileTransferRequests regardless of the earlier results. For example, only
        /// completed event rows plus one file transfer gives PendingUpdates | FileTransferRequests.
        /// </summary>
        public DeviceDataToServicePendingValues IsAnyServiceUpdates()
        {
            var retVal = DeviceDataToServicePendingValues.None;

            using (var dbCommand =
                DalFactory.GetDbCommand(
                    DalFactory.SelectTop(@"1 as A FROM EventLog WHERE AutomationComplete = 0", "1"),
                    mDbConnection))
            {
                if (dbCommand.ExecuteScalar() != null)
                    retVal |= DeviceDataToServicePendingValues.EventLog | DeviceDataToServicePendingValues.PendingUpdates;
            }

            // Skipped once PendingUpdates is already set, because this check could only set that
            // same flag.
            if (!retVal.HasFlag(DeviceDataToServicePendingValues.PendingUpdates))
            {
                // could have been completed, but not cleared out yet.
                using (var dbCommand =
                    DalFactory.GetDbCommand(
                        DalFactory.SelectTop(@"1 as A FROM EventLog", "1"),
                        mDbConnection))
                {
                    if (dbCommand.ExecuteScalar() != null)
                        retVal |= DeviceDataToServicePendingValues.PendingUpdates;
                }
            }

            // Same short-circuit for the PendingUpdates table.
            if (!retVal.HasFlag(DeviceDataToServicePendingValues.PendingUpdates))
            {
                using (var dbCommand =
                    DalFactory.GetDbCommand(
                        DalFactory.SelectTop(@"1 as A FROM PendingUpdates", "1"),
                        mDbConnection))
                {
                    if (dbCommand.ExecuteScalar() != null)
                        retVal |= DeviceDataToServicePendingValues.PendingUpdates;
                }
            }

            // Checked on every call, independent of the flags found so far.
            using (var dbCommand =
                DalFactory.GetDbCommand(
                    DalFactory.SelectTop(@"1 as A FROM FileTransferRequests", "1"),
                    mDbConnection))
            {
                if (dbCommand.ExecuteScalar() != null)
                    retVal |= DeviceDataToServicePendingValues.FileTransferRequests;
            }

            return retVal;
        }

        /// <summary>
        /// Builds the display SELECT, whose 40 columns are, in order, the positions named by the
        /// DISPLAY_ constants. The culture string becomes part of two column names: the action text
        /// column of EventLogActions and the status text column of CustomText. Part number,
        /// description and MasterToolID come from the tool's master tool or, when DataType is
        /// MasterToolId, from the master tool with ID DataIdIs, else DataIdWas. The status name is
        /// joined only when DataType is StatusType. The text ends after its last join, so callers
        /// append further joins, WHERE and ORDER BY.
        /// </summary>
        private string DisplaySelectQuery(string culture)
        {
            return string.Format(
                @"SELECT
   evts.ID
  ,evts.EventTime
  ,evts.ActionID
  ,evts.ToolID
  ,COALESCE(mt.PartNumber, mt_mt.PartNumber) as PartNumber
  ,COALESCE(mt.Description, mt_mt.Description) as Description
  ,evts.Drawer
  ,evts.RoiID
  ,evts.LocationSourceID
  ,locSource.Name
  ,evts.LocationDestID
  ,locDest.Name
  ,evts.LocationGenericID
  ,locGen.Name
  ,evts.WorkOrder
  ,evts.ParentAffEmpID
  ,evts.ParentSourceID
  ,evts.ParentDestID
  ,evts.EmployeeID
  ,emp.DisplayName
  ,evts.AffectedEmployeeID
  ,affEmp.DisplayName
  ,evts.GroupID
  ,Groups.Name
  ,evts.DataType
  ,evts.DataIdWas
  ,evts.DataIdIs
  ,evts.Data
  ,ela.{0}
  ,locAffEmp.Name
  ,locParSrc.Name
  ,locParDst.Name
  ,evts.ParentGroupID
  ,locParGrp.Name
  ,evts.Quantity
  ,evts.SessionID
  ,evts.ProcessID
  ,evts.DeviceID
  ,st_ct.{1}
  ,COALESCE(mt.ID, mt_mt.ID) as MasterToolID
FROM EventLog evts
  LEFT JOIN EventLogActions ela ON ela.ActionID = evts.ActionID
  LEFT JOIN Tools ON Tools.ID = evts.ToolID
  LEFT JOIN MasterTools mt ON mt.ID = Tools.MasterToolID
  LEFT JOIN MasterTools mt_mt ON evts.DataType = {2} AND mt_mt.ID = COALESCE(evts.DataIdIs, evts.DataIdWas)
  LEFT JOIN Locations locSource ON locSource.ID = evts.LocationSourceID
  LEFT JOIN Locations locDest ON locDest.ID = evts.LocationDestID
  LEFT JOIN Locations locAffEmp ON locAffEmp.ID = evts.ParentAffEmpID
  LEFT JOIN Locations locParSrc ON locParSrc.ID = evts.ParentSourceID
  LEFT JOIN Locations locParDst ON locParDst.ID = evts.ParentDestID
  LEFT JOIN Locations locParGrp ON locParGrp.ID = evts.ParentGroupID
  LEFT JOIN LocationGenerics locGen ON locGen.ID = evts.LocationGenericID
  LEFT JOIN Employees emp ON emp.ID = evts.EmployeeID
  LEFT JOIN Employees affEmp ON affEmp.ID = evts.AffectedEmployeeID
  LEFT JOIN Groups ON Groups.ID = evts.GroupID
  LEFT JOIN StatusTypes st ON evts.DataType = {3} AND st.ID = evts.DataIdIs
  LEFT JOIN CustomText st_ct ON st_ct.ID = st.NameTextID",
                culture,
                culture,
                (int) EventLogDataTypes.MasterToolId, // {2}
                (int) EventLogDataTypes.StatusType // {3}
            );
        }

        /// <summary>
        /// Turns the current row of a DisplaySelectQuery result into an EventDisplay, reading each
        /// value by its DISPLAY_ position. Null IDs, numbers and most strings become null. The
        /// group name and the four parent location names are converted without a null check, and
        /// Convert.ToString turns DBNull into an empty string, so a missing one comes back as ""
        /// rather than null.
        /// </summary>
        private EventDisplay ExtractDisplayFromDataReader(DbDataReader dr)
        {
            bool empIdIsNotNull = !Convert.IsDBNull(dr[DISPLAY_EMPLOYEE_ID]);
            bool affectedIdIsNotNull = !Convert.IsDBNull(dr[DISPLAY_AFFECTED_ID]);

            int id = Convert.ToInt32(dr[DISPLAY_EVENT_ID]);
            DateTime eventTime = Convert.ToDateTime(dr[DISPLAY_EVENT_TIME]);
            int actionId = Convert.ToInt32(dr[DISPLAY_ACTION_ID]);
            // The localized action text comes from the culture column of EventLogActions; with no
            // matching action row it becomes an empty string.
            string actionString = Convert.ToString(dr[DISPLAY_ACTION_STRING]);
            int? drawer = !Convert.IsDBNull(dr[DISPLAY_DRAWER])
                ? (int?) Convert.ToInt32(dr[DISPLAY_DRAWER])
                : null;
            int? roiId = !Convert.IsDBNull(dr[DISPLAY_ROI_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_ROI_ID])
                : null;
            int? toolId = !Convert.IsDBNull(dr[DISPLAY_TOOL_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_TOOL_ID])
                : null;
            string partNumber = Convert.IsDBNull(dr[DISPLAY_PART_NUMBER])
                ? null
                : Convert.ToString(dr[DISPLAY_PART_NUMBER]);
            string partName = Convert.IsDBNull(dr[DISPLAY_PART_NAME])
                ? null
                : Convert.ToString(dr[DISPLAY_PART_NAME]);
            int? locSourceId = !Convert.IsDBNull(dr[DISPLAY_LOC_SOURCE_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_LOC_SOURCE_ID])
                : null;
            string locSourceName = Convert.IsDBNull(dr[DISPLAY_LOC_SOURCE_NAME])
                ? null
                : Convert.ToString(dr[DISPLAY_LOC_SOURCE_NAME]);
            int? locDestId = !Convert.IsDBNull(dr[DISPLAY_LOC_DEST_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_LOC_DEST_ID])
                : null;
            string locDestName = Convert.IsDBNull(dr[DISPLAY_LOC_DEST_NAME])
                ? null
                : Convert.ToString(dr[DISPLAY_LOC_DEST_NAME]);
            int? locGenId = !Convert.IsDBNull(dr[DISPLAY_LOC_GEN_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_LOC_GEN_ID])
                : null;
            string locGenName = Convert.IsDBNull(dr[DISPLAY_LOC_GEN_NAME])
                ? null
                : Convert.ToString(dr[DISPLAY_LOC_GEN_NAME]);
            string workOrder = Convert.IsDBNull(dr[DISPLAY_WORK_ORDER])
                ? null
                : Convert.ToString(dr[DISPLAY_WORK_ORDER]);
            // Employee names are read only when the matching ID is non-null, so no ID gives a null
            // name. A non-null ID whose employee row is missing gives an empty string.
            int? empId = !empIdIsNotNull ? null : (int?) Convert.ToInt32(dr[DISPLAY_EMPLOYEE_ID]);
            string empName = empIdIsNotNull ? Convert.ToString(dr[DISPLAY_EMPLOYEE_NAME]) : null;
            int? affectedId = !affectedIdIsNotNull ? null : (int?) Convert.ToInt32(dr[DISPLAY_AFFECTED_ID]);
            string affectedName = affectedIdIsNotNull ? Convert.ToString(dr[DISPLAY_AFFECTED_NAME]) : null;
            int? groupId = !Convert.IsDBNull(dr[DISPLAY_GROUP_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_GROUP_ID])
                : null;
            string groupName = Convert.ToString(dr[DISPLAY_GROUP_NAME]);
            decimal? quantity = !Convert.IsDBNull(dr[DISPLAY_QUANTITY])
                ? (decimal?) Convert.ToDecimal(dr[DISPLAY_QUANTITY])
                : null;

            // data type is NOT NULL in the DB and the next few are Ints
            int dataType = Convert.ToInt32(dr[DISPLAY_DATA_TYPE]);
            int? dataIdWas = !Convert.IsDBNull(dr[DISPLAY_DATA_ID_WAS])
                ? (int?) Convert.ToInt32(dr[DISPLAY_DATA_ID_WAS])
                : null;
            int? dataIdIs = !Convert.IsDBNull(dr[DISPLAY_DATA_ID_IS])
                ? (int?) Convert.ToInt32(dr[DISPLAY_DATA_ID_IS])
                : null;
            string data = Convert.IsDBNull(dr[DISPLAY_DATA])
                ? null
                : Convert.ToString(dr[DISPLAY_DATA]);
            int? affEmpPId = !Convert.IsDBNull(dr[DISPLAY_PARENT_AFF_EMP_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_PARENT_AFF_EMP_ID])
                : null;
            string affEmpPName = Convert.ToString(dr[DISPLAY_AFF_EMP_PARENT_NAME]);
            int? affSrcPId = !Convert.IsDBNull(dr[DISPLAY_PARENT_SRC_LOC_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_PARENT_SRC_LOC_ID])
                : null;
            string affSrcPName = Convert.ToString(dr[DISPLAY_PARENT_SRC_LOC_NAME]);
            int? affDstPId = !Convert.IsDBNull(dr[DISPLAY_PARENT_DST_LOC_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_PARENT_DST_LOC_ID])
                : null;
            string affDstPName = Convert.ToString(dr[DISPLAY_PARENT_DST_LOC_NAME]);
            int? affGrpPId = !Convert.IsDBNull(dr[DISPLAY_PARENT_GRP_LOC_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_PARENT_GRP_LOC_ID])
                : null;
            string affGrpPName = Convert.ToString(dr[DISPLAY_PARENT_GRP_LOC_NAME]);
            int? sessionId = !Convert.IsDBNull(dr[DISPLAY_SESSIONID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_SESSIONID])
                : null;
            int? processId = !Convert.IsDBNull(dr[DISPLAY_PROCESSID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_PROCESSID])
                : null;
            int? deviceId = !Convert.IsDBNull(dr[DISPLAY_DEVICEID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_DEVICEID])
                : null;
            // Status type work punch enum string
            string dataIdString = Convert.IsDBNull(dr[DISPLAY_DATA_ID_STRING])
                ? null
                : Convert.ToString(dr[DISPLAY_DATA_ID_STRING]);
            int? masterToolId = !Convert.IsDBNull(dr[DISPLAY_MASTER_TOOL_ID])
                ? (int?) Convert.ToInt32(dr[DISPLAY_MASTER_TOOL_ID])
                : null;

            // The action ID is cast straight to LogActions, so an ID outside the enum still yields
            // an enum value holding that number.
            return new EventDisplay(id, eventTime, (LogActions) actionId, actionString, drawer, roiId, toolId,
                partNumber, partName, locSourceId, locSourceName, locDestId, locDestName, locGenId, locGenName,
                workOrder, empId, empName, affectedId, affectedName, groupId, groupName, quantity, dataType,
                dataIdWas, dataIdIs, data, affEmpPId, affEmpPName, affSrcPId, affSrcPName, affDstPId, affDstPName,
                affGrpPId, affGrpPName, sessionId, processId, deviceId, dataIdString, masterToolId);
        }

        /// <summary>
        /// Location mode. For the root location only the time window applies. For any other
        /// location, six left joins to LocationsClosure test whether the source, the destination,
        /// or any of the four parent location columns has the target as an ancestor, and the event
        /// is kept if at least one does. Both time bounds are exclusive, and results come newest
        /// first.
        /// </summary>
        private DbCommand ConstructLocationFilteredCommand(string selectQuery, WcfDbEventStreamRequest request)
        {
            // The appended text begins with LEFT JOIN, so it relies on the select query ending
            // right after its own joins, with no WHERE of its own.
            var whereClause = request.ObjectID == EventLog.ROOT_LOCATION_ID
                ? @"
WHERE evts.EventTime > @startTime AND evts.EventTime < @endTime
ORDER BY evts.EventTime DESC"
                : @"
LEFT JOIN LocationsClosure AS treeLs ON treeLs.Ancestor = @targetLocID AND treeLs.Descendant = evts.LocationSourceID
LEFT JOIN LocationsClosure AS treePae ON treePae.Ancestor = @targetLocID AND treePae.Descendant = evts.ParentAffEmpID
LEFT JOIN LocationsClosure AS treePs ON treePs.Ancestor = @targetLocID AND treePs.Descendant = evts.ParentSourceID
LEFT JOIN LocationsClosure AS treePd ON treePd.Ancestor = @targetLocID AND treePd.Descendant = evts.ParentDestID
LEFT JOIN LocationsClosure AS treePg ON treePg.Ancestor = @targetLocID AND treePg.Descendant = evts.ParentGroupID
LEFT JOIN LocationsClosure AS treeLd ON treeLd.Ancestor = @targetLocID AND treeLd.Descendant = evts.LocationDestID

WHERE evts.EventTime > @startTime AND evts.EventTime < @endTime
AND (treeLs.Ancestor IS NOT NULL
 OR treePae.Ancestor IS NOT NULL
 OR treePs.Ancestor IS NOT NULL
 OR treePd.Ancestor IS NOT NULL
 OR treePg.Ancestor IS NOT NULL
 OR treeLd.Ancestor IS NOT NULL)
ORDER BY evts.EventTime DESC";

            var c = DalFactory.GetDbCommand(selectQuery + " " + whereClause, mDbConnection);

            c.Parameters.Add(DalFactory.GetDbParameter("@startTime", SqlDbType.DateTime, request.StartTime));
            c.Parameters.Add(DalFactory.GetDbParameter("@endTime", SqlDbType.DateTime, request.EndTime));
            // @targetLocID is added even for the root location, whose text does not use it.
            c.Parameters.Add(DalFactory.GetDbParameter("@targetLocID", SqlDbType.Int, request.ObjectID));

            return c;
        }

        private DbCommand ConstructObjectFilteredCommand(string selectQuery, WcfDbEventStreamRequest request)
        {
            var whereClause = "WHERE evts.EventTime > @startTime AND evts.EventTime < @endTime";
            var orderBy = "ORDER BY evts.EventTime DESC";

            var objectIdSearch = string.Empty;

            var hasDevice = false;

            if (request.ObjectType == EventLogDataTypes.EmployeeId)
            {
                objectIdSearch = "(evts.EmployeeID = @filterID OR evts.AffectedEmployeeID = @filterID) OR";
            }
            else if (request.ObjectType == EventLogDataTypes.LocationId)
            {
                objectIdSearch = "(evts.LocationSourceID = @filterID OR evts.LocationDestID = @filterID) OR";
            }
            else if (request.ObjectType == EventLogDataTypes.ToolId)
            {
                // Besides the tool's own events, a tool request that names a device location and a
                // target action also matches events of that action on that device, narrowed to one
                // drawer when Drawer is above zero.
                if (request.DeviceLocationID != null && request.TargetAction != null)
                {
                    hasDevice = true;
                    if (request.Drawer > 0)
                    {
                        objectIdSearch =
                            "(evts.ToolID = @filterID OR (evts.ActionID = @targetAction AND evts.DeviceID = @deviceId AND evts.Drawer = @drawer)) OR";
                    }
                    else
                    {
                        objectIdSearch =
                            "(evts.ToolID = @filterID OR (evts.ActionID = @targetAction AND evts.DeviceID = @deviceId)) OR";
                    }
                }
                else
                {
                    objectIdSearch = "(evts.ToolID = @filterID) OR";
                }
            }
            else if (request.ObjectType == EventLogDataTypes.GroupId)
            {
                objectIdSearch = "(evts.GroupID = @filterID) OR";
            }
            else if (request.ObjectType == EventLogDataTypes.MasterToolId)
            {
                // Master tools are matched through the select query's mt join, that is, through
                // the master tool of the event's tool.
                objectIdSearch = "(mt.ID = @filterID) OR";
            }

            objectIdSearch +=
                " (evts.DataType = @objectType AND (evts.DataIdIs = @filterID OR evts.DataIDWas = @filterID))";

            // The parts are joined in this order: select query, time WHERE, AND with the
            // parenthesized object test, then ORDER BY.
            var c = DalFactory.GetDbCommand(
                string.Format(selectQuery + " " + whereClause + " AND (" + objectIdSearch + ") " + orderBy), mDbConnection);

            c.Parameters.Add(DalFactory.GetDbParameter("@startTime", SqlDbType.DateTime, request.StartTime));
            c.Parameters.Add(DalFactory.GetDbParameter("@endTime", SqlDbType.DateTime, request.EndTime));
            c.Parameters.Add(DalFactory.GetDbParameter("@filterID", SqlDbType.Int, request.ObjectID));
            c.Parameters.Add(DalFactory.GetDbParameter("@objectType", SqlDbType.Int, (int) request.ObjectType));
            // The device parameters are added only when the text references them, taken from the
            // request's TargetAction and DeviceLocationID.
            if (hasDevice)
            {
                c.Parameters.Add(DalFactory.GetDbParameter("@targetAction", SqlDbType.Int, (int) request.TargetAction));
                c.Parameters.Add(DalFactory.GetDbParameter("@deviceId", SqlDbType.Int, (int) request.DeviceLocationID));
            }
            
            // @drawer is added whenever Drawer is above zero, which covers the drawer form of the
            // tool test.
            if (request.Drawer > 0)
            {
                c.Parameters.Add(DalFactory.GetDbParameter("@drawer", SqlDbType.Int, request.Drawer));
            }

            return c;
        }

        /// <summary>
        /// Forensics mode selects the object filter; every other request is filtered by location.
        /// </summary>
        private DbCommand ConstructFilteredCommand(string selectQuery, WcfDbEventStreamRequest request)
        {
            return request.IsForensicsMode
                ? ConstructObjectFilteredCommand(selectQuery, request)
                : ConstructLocationFilteredCommand(selectQuery, request);
        }

        /// <summary>
        /// Runs the display query for the request and returns one EventDisplay per matching stored
        /// event, newest first. The language columns are chosen from request.Language, and no match
        /// gives an empty list.
        /// </summary>
        public List<EventDisplay> GetDisplayByEventStreamRequest(WcfDbEventStreamRequest request)
        {
            var selectQuery =
                DisplaySelectQuery(request.Language.ToCultureString());

            using (var dbCommand = ConstructFilteredCommand(selectQuery, request))
            {
                var retVal = new List<EventDisplay>();

                using (var dr = dbCommand.ExecuteReader())
                    while (dr.Read())
                    {
                        retVal.Add(ExtractDisplayFromDataReader(dr));
                    }

                return retVal;
            }
        }

        /// <summary>
        /// Loads every row with EventTime inside the inclusive range and keeps those whose ActionID
        /// is in actionFilter. The action test runs in C#, so every row in the range is read from
        /// the database, and an empty filter returns an empty list.
        /// </summary>
        public List<WcfEventLog> GetByTimeRange(DateTime start, DateTime end, int[] actionFilter)
        {
            using (var dbCommand =
                DalFactory.GetDbCommand("SELECT * FROM EventLog WHERE EventTime >= @startTime AND EventTime <= @endTime",
                    mDbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@startTime", SqlDbType.DateTime, start));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@endTime", SqlDbType.DateTime, end));

                var retVal = new List<WcfEventLog>();

                using (var dr = dbCommand.ExecuteReader())
                    while (dr.Read())
                    {
                        // ActionID is read by name before the row is mapped, so rows outside the
                        // filter are never converted.
                        if (actionFilter.Contains(Convert.ToInt32(dr["ActionID"])))
                        {
                            retVal.Add(ReadEventLogFromSqlDataReader(dr));
                        }
                    }

                return retVal;
            }
        }

        /// <summary>
        /// Same as GetByTimeRange but bounded by ID with both ends included; start 10 and end 20
        /// covers up to 11 IDs.
        /// </summary>
        public List<WcfEventLog> GetByIdRange(int start, int end, int[] actionFilter)
        {
            using (var dbCommand =
                DalFactory.GetDbCommand("SELECT * FROM EventLog WHERE ID >= @start AND ID <= @end",
                    mDbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@start", SqlDbType.Int, start));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@end", SqlDbType.Int, end));

                var retVal = new List<WcfEventLog>();

                using (var dr = dbCommand.ExecuteReader())
                    while (dr.Read())
                    {
                        if (actionFilter.Contains(Convert.ToInt32(dr["ActionID"])))
                        {
                            retVal.Add(ReadEventLogFromSqlDataReader(dr));
                        }
                    }

                return retVal;
            }
        }

        /// <summary>
        /// Maps the current row of a SELECT * on EventLog to a WcfEventLog by column name, so the
        /// table's column order does not matter. Every nullable column turns DBNull into null. ID,
        /// EventTime, ActionId and DataType are converted without a check and must be non-null. It
        /// is public and static so other readers can share it.
        /// </summary>
        public static WcfEventLog ReadEventLogFromSqlDataReader(DbDataReader dr)
        {
            var log = new WcfEventLog
            {
                ID = Convert.ToInt32(dr["ID"]),
                EventTime = Convert.ToDateTime(dr["EventTime"]),
                Action = (LogActions) Convert.ToInt32(dr["ActionId"]),
                ToolId = !Convert.IsDBNull(dr["ToolID"]) ? (int?) Convert.ToInt32(dr["ToolID"]) : null,
                Drawer = !Convert.IsDBNull(dr["Drawer"]) ? (int?) Convert.ToInt32(dr["Drawer"]) : null,
                RoiID = !Convert.IsDBNull(dr["RoiID"]) ? (int?) Convert.ToInt32(dr["RoiID"]) : null,
                LocationSourceID = !Convert.IsDBNull(dr["LocationSourceID"])
                    ? (int?) Convert.ToInt32(dr["LocationSourceID"])
                    : null,
                LocationDestID = !Convert.IsDBNull(dr["LocationDestID"])
                    ? (int?) Convert.ToInt32(dr["LocationDestID"])
                    : null,
                LocationGenericID = !Convert.IsDBNull(dr["LocationGenericID"])
                    ? (int?) Convert.ToInt32(dr["LocationGenericID"])
                    : null,
                WorkOrder = Convert.IsDBNull(dr["WorkOrder"])
                    ? null
                    : Convert.ToString(dr["WorkOrder"]),
                ParentAffEmpID = !Convert.IsDBNull(dr["ParentAffEmpID"])
                    ? (int?) Convert.ToInt32(dr["ParentAffEmpID"])
                    : null,
                ParentSourceID = !Convert.IsDBNull(dr["ParentSourceID"])
                    ? (int?) Convert.ToInt32(dr["ParentSourceID"])
                    : null,
                ParentDestID = !Convert.IsDBNull(dr["ParentDestID"])
                    ? (int?) Convert.ToInt32(dr["ParentDestID"])
                    : null,
                ParentGroupID = !Convert.IsDBNull(dr["ParentGroupID"])
                    ? (int?) Convert.ToInt32(dr["ParentGroupID"])
                    : null,
                EmployeeId = !Convert.IsDBNull(dr["EmployeeId"])
                    ? (int?) Convert.ToInt32(dr["EmployeeId"])
                    : null,
                AffectedEmployeeId = !Convert.IsDBNull(dr["AffectedEmployeeId"])
                    ? (int?) Convert.ToInt32(dr["AffectedEmployeeId"])
                    : null,
                GroupID = !Convert.IsDBNull(dr["GroupID"])
                    ? (int?) Convert.ToInt32(dr["GroupID"])
                    : null,
                Quantity = !Convert.IsDBNull(dr["Quantity"])
                    ? (decimal?) Convert.ToDecimal(dr["Quantity"])
                    : null,
                DataType = (EventLogDataTypes) Convert.ToInt32(dr["DataType"]),
                DataIDWas = !Convert.IsDBNull(dr["DataIdWas"])
                    ? (int?) Convert.ToInt32(dr["DataIdWas"])
                    : null,
                DataIDIs = !Convert.IsDBNull(dr["DataIdIs"])
                    ? (int?) Convert.ToInt32(dr["DataIdIs"])
                    : null,
                Data = Convert.IsDBNull(dr["Data"])
                    ? null
                    : Convert.ToString(dr["Data"]),
                SessionID = !Convert.IsDBNull(dr["SessionID"])
                    ? (int?) Convert.ToInt32(dr["SessionID"])
                    : null,
                ProcessID = !Convert.IsDBNull(dr["ProcessID"])
                    ? (int?) Convert.ToInt32(dr["ProcessID"])
                    : null,
                DeviceID = !Convert.IsDBNull(dr["DeviceID"])
                    ? (int?) Convert.ToInt32(dr["DeviceID"])
                    : null
            };

            return log;
        }

        /// <summary>
        /// Builds the EventDisplay for an event held in memory. IDs, times and data come from
        /// wcfEvent, and only the display names are looked up. The event's fields are fed in as
        /// parameters to a one-row derived table named evts, which the request's filter clauses
        /// test exactly like a stored row. If the event does not pass the request's filter, the
        /// query returns no row and the method returns null.
        /// </summary>
        public EventDisplay ConvertWcfEventToDisplayEvent(WcfEventLog wcfEvent, WcfDbEventStreamRequest request,
            TypeConverter typeConverter)
        {
            // The derived table carries ActionID, DeviceID and Drawer although they are not
            // selected, because the tool-with-device filter refers to them. It also carries
            // EventTime for the time window and the location and parent columns for the location
            // filter. The CustomText column is chosen from CultureInfo.CurrentUICulture, not from
            // the request's language.
            var selectQuery = string.Format(
                @"SELECT
   COALESCE(mt.PartNumber, mt_mt.PartNumber) as PartNumber
  ,COALESCE(mt.Description, mt_mt.Description) as Description
  ,locSource.Name
  ,locDest.Name
  ,locGen.Name
  ,emp.DisplayName
  ,affEmp.DisplayName
  ,Groups.Name
  ,affEmpParentLoc.Name
  ,locSourceParent.Name
  ,locDestParent.Name
  ,locGroupParent.Name
  ,st_ct.{0} as Data_Id_String
  ,COALESCE(mt.ID, mt_mt.ID) as MasterToolID
FROM
  (SELECT 
      @eventTime AS EventTime
     ,@toolID AS ToolID
     ,@evtActionID AS ActionID
     ,@evtDeviceID AS DeviceID
     ,@evtDrawer AS Drawer
     ,@employeeID AS EmployeeID
     ,@affectedEmployeeID AS AffectedEmployeeID
     ,@locationSourceID AS LocationSourceID
     ,@locationDestID AS LocationDestID
     ,@locationGenericID AS LocationGenericID
     ,@groupID AS GroupID
     ,@ParentAffEmpID AS ParentAffEmpID
     ,@parentSourceID AS parentSourceID
     ,@parentDestID AS parentDestID
     ,@parentGroupID AS parentGroupID
     ,@dataType AS DataType
     ,@dataIDIs AS DataIdIs
     ,@dataIDWas AS DataIdWas) evts

  LEFT JOIN Tools ON Tools.ID = evts.ToolID
  LEFT JOIN MasterTools mt ON mt.ID = Tools.MasterToolID
  LEFT JOIN MasterTools mt_mt ON evts.DataType = {1} AND mt_mt.ID = COALESCE(evts.DataIdIs, evts.DataIdWas)
  LEFT JOIN Locations locSource ON locSource.ID = evts.LocationSourceID
  LEFT JOIN Locations locDest ON locDest.ID = evts.LocationDestID
  LEFT JOIN LocationGenerics locGen ON locGen.ID = evts.LocationGenericID
  LEFT JOIN Employees emp ON emp.ID = evts.EmployeeID
  LEFT JOIN Employees affEmp ON affEmp.ID = evts.AffectedEmployeeID
  LEFT JOIN Groups ON Groups.ID = evts.GroupID
  LEFT JOIN Locations affEmpParentLoc ON affEmpParentLoc.ID = evts.ParentAffEmpID
  LEFT JOIN Locations locSourceParent ON locSourceParent.ID = evts.parentSourceID
  LEFT JOIN Locations locDestParent ON locDestParent.ID = evts.parentDestID
  LEFT JOIN Locations locGroupParent ON locGroupParent.ID = evts.parentGroupID
  LEFT JOIN StatusTypes st ON evts.DataType = {2} AND st.ID = evts.DataIdIs
  LEFT JOIN CustomText st_ct ON st_ct.ID = st.NameTextID",
                CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                (int) EventLogDataTypes.MasterToolId, // {1}
                (int) EventLogDataTypes.StatusType // {2}
            );

            // The filter adds @startTime, @endTime and its own ID parameters first; the event's
            // parameters are added afterwards, so their names must not collide with the filter's.
            using (var dbCommand = ConstructFilteredCommand(selectQuery, request))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@eventTime", SqlDbType.DateTime, wcfEvent.EventTime));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@toolID", SqlDbType.Int,
                    wcfEvent.ToolId.HasValue ? wcfEvent.ToolId.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@employeeID", SqlDbType.Int,
                    wcfEvent.EmployeeId.HasValue ? wcfEvent.EmployeeId.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@affectedEmployeeID", SqlDbType.Int,
                    wcfEvent.AffectedEmployeeId.HasValue ? wcfEvent.AffectedEmployeeId.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@locationSourceID", SqlDbType.Int,
                    wcfEvent.LocationSourceID.HasValue ? wcfEvent.LocationSourceID.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@locationDestID", SqlDbType.Int,
                    wcfEvent.LocationDestID.HasValue ? wcfEvent.LocationDestID.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@locationGenericID", SqlDbType.Int,
                    wcfEvent.LocationGenericID.HasValue ? wcfEvent.LocationGenericID.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@groupID", SqlDbType.Int,
                    wcfEvent.GroupID.HasValue ? wcfEvent.GroupID.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@ParentAffEmpID", SqlDbType.Int,
                    wcfEvent.ParentAffEmpID.HasValue ? wcfEvent.ParentAffEmpID.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@parentSourceID", SqlDbType.Int,
                    wcfEvent.ParentSourceID.HasValue ? wcfEvent.ParentSourceID.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@parentDestID", SqlDbType.Int,
                    wcfEvent.ParentDestID.HasValue ? wcfEvent.ParentDestID.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@parentGroupID", SqlDbType.Int,
                    wcfEvent.ParentGroupID.HasValue ? wcfEvent.ParentGroupID.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@dataType", SqlDbType.Int, wcfEvent.DataType));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@dataIDIs", SqlDbType.Int,
                    wcfEvent.DataIDIs.HasValue ? wcfEvent.DataIDIs.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@dataIDWas", SqlDbType.Int,
                    wcfEvent.DataIDWas.HasValue ? wcfEvent.DataIDWas.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@evtActionID", SqlDbType.Int, (int) wcfEvent.Action));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@evtDeviceID", SqlDbType.Int,
                    wcfEvent.DeviceID.HasValue ? wcfEvent.DeviceID.Value : (object) DBNull.Value));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@evtDrawer", SqlDbType.Int,
                    wcfEvent.Drawer.HasValue ? wcfEvent.Drawer.Value : (object) DBNull.Value));

                using (var dr = dbCommand.ExecuteReader())
                {
                    // Only the first row is used; no row means the event failed the filter.
                    if (dr.Read())
                    {
                        var id = wcfEvent.ID;
                        var eventTime = wcfEvent.EventTime;
                        var action = wcfEvent.Action;
                        // Action text comes from the given TypeConverter in the current UI
                        // culture, not from EventLogActions.
                        var actionString = typeConverter.ConvertToString(null, CultureInfo.CurrentUICulture,
                            wcfEvent.Action);
                        var drawer = wcfEvent.Drawer;
                        var roiId = wcfEvent.RoiID;
                        var toolId = wcfEvent.ToolId;
                        // Result columns are read by positions 0 to 13, matching the SELECT list
                        // above, so adding a column there shifts these indexes.
                        var partNumber = Convert.IsDBNull(dr[0]) ? null : Convert.ToString(dr[0]);
                        var partName = Convert.IsDBNull(dr[1]) ? null : Convert.ToString(dr[1]);
                        var locSourceId = wcfEvent.LocationSourceID;
                        var locSourceName = Convert.IsDBNull(dr[2]) ? null : Convert.ToString(dr[2]);
                        var locDestId = wcfEvent.LocationDestID;
                        var locDestName = Convert.IsDBNull(dr[3]) ? null : Convert.ToString(dr[3]);
                        var locGenId = wcfEvent.LocationGenericID;
                        var locGenName = Convert.IsDBNull(dr[4]) ? null : Convert.ToString(dr[4]);
                        var workOrder = wcfEvent.WorkOrder;
                        var empId = wcfEvent.EmployeeId;
                        // Employee names follow the same rule as in ExtractDisplayFromDataReader:
                        // null when the event has no ID, and an empty string when the ID has no
                        // matching row.
                        var empName = wcfEvent.EmployeeId != null ? Convert.ToString(dr[5]) : null;
                        var affectedId = wcfEvent.AffectedEmployeeId;
                        var afftectedName = wcfEvent.AffectedEmployeeId != null ? Convert.ToString(dr[6]) : null;
                        var groupId = wcfEvent.GroupID;
                        var groupName = Convert.IsDBNull(dr[7]) ? null : Convert.ToString(dr[7]);
                        var quantity = wcfEvent.Quantity;
                        var dataType = wcfEvent.DataType;
                        var dataIdWas = wcfEvent.DataIDWas;
                        var dataIdIs = wcfEvent.DataIDIs;
                        var data = wcfEvent.Data;
                        var affEmpPId = wcfEvent.ParentAffEmpID;
                        // Parent location names are read without a null check, so a missing one
                        // becomes an empty string.
                        var affEmpPName = Convert.ToString(dr[8]);
                        var affSrcPId = wcfEvent.ParentSourceID;
                        var affSrcPName = Convert.ToString(dr[9]);
                        var affDstPId = wcfEvent.ParentDestID;
                        var affDstPName = Convert.ToString(dr[10]);
                        var affGrpPId = wcfEvent.ParentGroupID;
                        var affGrpPName = Convert.ToString(dr[11]);
                        var sessionId = wcfEvent.SessionID;
                        var processId = wcfEvent.ProcessID;
                        var deviceId = wcfEvent.DeviceID;
                        var dataIdString = Convert.IsDBNull(dr[12]) ? null : Convert.ToString(dr[12]);
                        var masterToolId = !Convert.IsDBNull(dr[13]) ? (int?) Convert.ToInt32(dr[13]) : null;

                        return new EventDisplay(id, eventTime, action, actionString, drawer, roiId, toolId,
                            partNumber, partName, locSourceId, locSourceName, locDestId, locDestName, locGenId,
                            locGenName, workOrder, empId, empName, affectedId, afftectedName, groupId, groupName,
                            quantity, (int) dataType, dataIdWas, dataIdIs, data, affEmpPId, affEmpPName, affSrcPId,
                            affSrcPName, affDstPId, affDstPName, affGrpPId, affGrpPName, sessionId, processId, deviceId,
                            dataIdString, masterToolId);
                    }

                    // Reached when the filter excluded the event.
                    return null;
                }
            }
        }

        /// <summary>
        /// Shortens a work order to WORK_ORDER_MAX_LENGTH characters. Null stays null: null?.Length
        /// &lt;= 50 is false, so the second branch runs and original?.Substring yields null. A
        /// 60-character value returns its first 50 characters, and a 50-character one is returned
        /// unchanged.
        /// </summary>
        private static string GetValidWorkOrder(string original)
        {
            return original?.Length <= WORK_ORDER_MAX_LENGTH ? original : original?.Substring(0, WORK_ORDER_MAX_LENGTH);
        }

        /// <summary>
        /// Returns true as soon as one EventLog row refers to the ROI ID; only the first row of the
        /// result is read.
        /// </summary>
        public bool HasReferenceToRoiID(int roiId)
        {
            using (var dbCommand = DalFactory.GetDbCommand(
                @"SELECT * FROM EventLog el WHERE el.ROIID = @roiID", mDbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@roiID", SqlDbType.Int, roiId));

                using (var dr = dbCommand.ExecuteReader())
                {
                    if (dr.Read()) return true;

                    return false;
                }
            }
        }
    }
}
