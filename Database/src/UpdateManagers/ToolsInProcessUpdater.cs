/*
 * Applies a batch of tool-in-process records to the database: it validates them, then adds,
 * updates or deletes them, and returns event-log entries through a supplied delegate. An optional
 * bag tag puts every record of the batch into one tracking bag, creating the bag and its tag if
 * the tag is unknown. For each record linked to an issued tool, the issued tool's employee and
 * location can be overridden, and changed issued tools are collected for the caller. After
 * writing, if tracking bags are auto-created, bags left with no tool in process are deleted along
 * with their tags.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using Common;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class ToolsInProcessUpdater : IDbUpdateManager
    {
        public ConditionLocations ConditionLocation => ConditionLocations.EventLogTransaction;

        // Output
        public readonly List<WcfToolInProcess> Updates;
        /// <summary>
        /// Collects each issued tool that ManageUpdate actually changed and saved, in processing
        /// order.
        /// </summary>
        public List<WcfIssuedTool> UpdatedIssuedTools { get; } = new List<WcfIssuedTool>();

        private readonly string mBagTag;
        /// <summary>
        /// May be null, in which case LogChanges returns an empty list instead of invoking it.
        /// </summary>
        private readonly Func<List<WcfToolInProcess>, LogInfo, List<WcfEventLog>> mLogGetter;

        /// <summary>
        /// When set, every issued tool reached through a record's ToolID is reassigned to this
        /// employee.
        /// </summary>
        public int? UpdateIssuedToEmployeeId { get; }
        public int? UpdateIssuedLocationId { get; }
        /// <summary>
        /// Takes precedence over UpdateIssuedLocationId: when true, the location override is
        /// ignored and the issued location is cleared.
        /// </summary>
        public bool ClearIssuedLocationId { get; }

        private int mRequestingLocation = -1;
        /// <summary>
        /// Switches both ManageUpdate and Validate into delete mode for every record in the batch.
        /// </summary>
        public bool IsDeleting { get; }

        public ToolsInProcessUpdater(List<WcfToolInProcess> updates, string bagTag, Func<List<WcfToolInProcess>, LogInfo, List<WcfEventLog>> logGetter, 
            int? updateIssuedToEmployeeId, int? updateIssuedLocationId, bool clearIssuedLocationId, int requestingLocation, bool isDeleting)
        {
            Updates = updates;
            mBagTag = bagTag;
            mLogGetter = logGetter;
            UpdateIssuedToEmployeeId = updateIssuedToEmployeeId;
            UpdateIssuedLocationId = updateIssuedLocationId;
            ClearIssuedLocationId = clearIssuedLocationId;
            mRequestingLocation = requestingLocation;
            IsDeleting = isDeleting;
        }

        /// <summary>
        /// Returns a new empty list on each access.
        /// </summary>
        public List<WcfEventLog> RecordedEvents => new List<WcfEventLog>();

        public string GetPreviousInfo() => "(Empty)";

        /// <summary>
        /// Builds a multi-line description: the bag tag, the requesting location and the delete
        /// flag, then one line per record from its LogInfo.
        /// </summary>
        public string GetUpdateInfo()
        {
            var info = new StringBuilder();
            info.AppendLine("mBagTag=" + mBagTag);
            info.AppendLine(string.Format("{0}={1}", nameof(mRequestingLocation), mRequestingLocation));
            info.AppendLine(string.Format("{0}={1}", nameof(IsDeleting), IsDeleting));
            Updates.ForEach(pt => info.AppendLine(pt.LogInfo()));
            return info.ToString();
        }

        public string GetUpdateType() => "ToolsInProcessUpdater";

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            // Passes the whole batch and the log context to the delegate.
            return mLogGetter?.Invoke(Updates, logInfo) ?? new List<WcfEventLog>();
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var tagDb = new TagDb(logInfo.DbConnection);
            var bagDb = new TrackingBagDb(logInfo.DbConnection);

            // A null bag tag leaves each record's TrackingID as supplied.
            if (mBagTag != null)
            {
                int trackingId;
                var tag = tagDb.GetByTag(mBagTag);
                // ValidateBagTag reports a known tag whose TrackingID is null, so this branch
                // expects the tag to carry a tracking id.
                if (tag != null)
                    trackingId = tag.TrackingID.Value;
                else
                {
                    // Unknown tag: a new bag is added first so that the new tag row can point at
                    // its id.
                    trackingId = bagDb.Add();
                    tagDb.Add(new WcfTag(mBagTag, null, null, null, trackingId));
                }
                Updates.ForEach(u => u.TrackingID = trackingId);
            }
            var toolInProcessDb = new ToolsInProcessDb(logInfo.DbConnection);
            var toolHistoryDb = new ToolProcessHistoryDb(logInfo.DbConnection);
            var issuedToolDb = new IssuedToolDb(logInfo.DbConnection);

            foreach (var wcfToolInProcess in Updates)
            {
                // Each record takes one of three paths: delete, insert when Id is zero or
                // negative, or update otherwise.
                if (IsDeleting)
                {
                    toolInProcessDb.Delete(wcfToolInProcess);
                    // After removing the record, history entries still active for that process id
                    // get the log time as their completion time.
                    toolHistoryDb.UpdateCompletionTimeByProcessIdForActiveProcesses(wcfToolInProcess.Id, logInfo.LogTime);
                }
                else if (wcfToolInProcess.Id <= 0)
                {
                    toolInProcessDb.Add(wcfToolInProcess);
                    // Runs after Add and uses the record's Id as it stands at that point to start
                    // the history entry.
                    toolHistoryDb.Add(wcfToolInProcess.Id);
                }
                else
                {
                    toolInProcessDb.Update(wcfToolInProcess);
                }

                // Update issued tool
                if (wcfToolInProcess.ToolID.HasValue)
                {
                    var issued = issuedToolDb.GetById(wcfToolInProcess.ToolID.Value);
                    if (issued != null)
                    {
                        // Tracks whether any field changed, so an issued tool whose values already
                        // match is neither saved nor reported.
                        var modified = false;

                        if (UpdateIssuedToEmployeeId.HasValue && issued.EmployeeId != UpdateIssuedToEmployeeId.Value)
                        {
                            issued.EmployeeId = UpdateIssuedToEmployeeId.Value;
                            modified = true;
                        }

                        // Clearing or changing the location also nulls GenericId and WorkOrder, so
                        // the issued tool keeps no attachments from its earlier location.
                        if (ClearIssuedLocationId)
                        {
                            if (issued.LocationId.HasValue)
                            {
                                issued.LocationId = null;
                                issued.GenericId = null;
                                issued.WorkOrder = null;
                                modified = true;
                            }
                        }
                        else if (UpdateIssuedLocationId.HasValue && issued.LocationId != UpdateIssuedLocationId)
                        {
                            issued.LocationId = UpdateIssuedLocationId;
                            issued.GenericId = null;
                            issued.WorkOrder = null;
                            modified = true;
                        }

                        if (modified)
                        {
                            // The issued time is reset to the log time only when something
                            // changed.
                            issued.IssuedTime = logInfo.LogTime;
                            issuedToolDb.Update(issued);
                            UpdatedIssuedTools.Add(issued);
                        }
                    }
                }
            }

            // Delete orphaned tracking bags when tracking bags are auto-created
            var trackingBagsAutoCreate = new ServiceParametersDb(logInfo.DbConnection).GetTrackingBagsAutoCreate();
            // Runs after all records are written, so bags emptied by deletions in this batch are
            // removed too, as well as any other bag with no tool in process.
            if (trackingBagsAutoCreate)
            {
                var otb = new WcfTrackingBagGetter(logInfo.DbConnection).FilterByNoToolInProcess();
                otb.ForEach(otb2 =>
                {
                    Log.Write("Deleting orphaned tracking bag: " + otb2.LogInfo());
                    tagDb.Delete(otb2.Tag);
                    bagDb.Delete(otb2.Id);
                });
            }
        }

        /// <summary>
        /// Collects errors without writing; every rule is checked and all failures are returned
        /// together.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            var errors = new List<ValidationError>();
            if (mBagTag != null)
                errors.AddRange(ValidateBagTag(logInfo.DbConnection, mBagTag));

            var getter = new WcfToolInProcessGetter(logInfo.DbConnection);

            foreach (var toolInProc in Updates)
            {
                // Exactly one of ToolID and PersonalToolID must be set; both set gives
                // CannotHaveValues and neither gives CannotBeBlank.
                if (toolInProc.ToolID.HasValue)
                {
                    if (toolInProc.PersonalToolID.HasValue)
                    {
                        errors.Add(new ValidationError(-1, ValidationErrorTypes.CannotHaveValues, FieldTypes.ToolID, string.Empty,
                            string.Format("One must be blank: {0} / {1}", FieldTypes.ToolID, FieldTypes.PersonalToolID)));
                    }
                    else
                    {
                        var existingToolTip = getter.GetByToolId(toolInProc.ToolID.Value);
                        // When deleting, the tool must already be in process, and if it sits in a
                        // compartment its location must equal the requesting location.
                        if (IsDeleting)
                        {
                            if (existingToolTip == null)
                            {
                                errors.Add(new ValidationError(-1, ValidationErrorTypes.DoesNotExist, FieldTypes.ToolID, toolInProc.ToolID.Value.ToString()));
                            }
                            else
                            {
                                if (existingToolTip.Compartment.HasValue && existingToolTip.LocationId != mRequestingLocation)
                                {
                                    errors.Add(new ValidationError(-1, ValidationErrorTypes.IsUsedThroughCarousel, FieldTypes.ToolID,
                                        toolInProc.ToolID.Value.ToString(), "Tool in compartment"));
                                }
                            }
                        }
                        else
                        {
                            // A match with the same Id is the record updating itself; for example,
                            // with update Id 5 and ToolID 12, an existing Id 5 passes while an
                            // existing Id 7 reports AlreadyExists with 7.
                            if (existingToolTip != null && existingToolTip.Id != toolInProc.Id)
                            {
                                errors.Add(new ValidationError(existingToolTip.Id, ValidationErrorTypes.AlreadyExists, FieldTypes.ToolID,
                                    toolInProc.ToolID.Value.ToString()));
                            }
                        }
                    }
                }
                else if (toolInProc.PersonalToolID.HasValue)
                {
                    var existingToolTip = getter.GetByPersonalToolId(toolInProc.PersonalToolID.Value);
                    // Same rules as the ToolID branch, applied to the personal tool lookup.
                    if (IsDeleting)
                    {
                        if (existingToolTip == null)
                        {
                            errors.Add(new ValidationError(-1, ValidationErrorTypes.DoesNotExist, FieldTypes.PersonalToolID, toolInProc.PersonalToolID.Value.ToString()));
                        }
                        else
                        {
                            if (existingToolTip.Compartment.HasValue && existingToolTip.LocationId != mRequestingLocation)
                            {
                                errors.Add(new ValidationError(-1, ValidationErrorTypes.IsUsedThroughCarousel, FieldTypes.PersonalToolID,
                                    toolInProc.PersonalToolID.Value.ToString(), "Personal tool in compartment"));
                            }
                        }
                    }
                    else
                    {
                        if (existingToolTip != null && existingToolTip.Id != toolInProc.Id)
                        {
                            errors.Add(new ValidationError(existingToolTip.Id, ValidationErrorTypes.AlreadyExists, FieldTypes.PersonalToolID,
                                toolInProc.PersonalToolID.Value.ToString()));
                        }
                    }
                }
                else
                {
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.CannotBeBlank, FieldTypes.ToolID, string.Empty,
                        string.Format("{0}: {1} / {2}", GUIStrings.CannotBeBlank, FieldTypes.ToolID, FieldTypes.PersonalToolID)));
                }
            }

            // Must have unique TrackingIDs, or if same TrackingID then it must be for the same Location
            if (!IsDeleting)
            {
                // With a bag tag every update is put in one bag, so all must share one location.
                if (mBagTag != null)
                {
                    // For example, record locations 3, 3 and 4 give the distinct list [3, 4], and
                    // the error reports 4, the second distinct value.
                    var bagLocations = Updates.Select(u => u.LocationId).Distinct().ToList();
                    if (bagLocations.Count > 1)
                        errors.Add(new ValidationError(Updates.First().Id, ValidationErrorTypes.CannotHaveValues, FieldTypes.LocationID, bagLocations[1].ToString(),
                                string.Format("Multiple Locations are not allowed for a single tracking ID: Tag={0}; Locations={1}",
                                    mBagTag, string.Join(",", bagLocations))));
                }
                // Without a bag tag, updates with no TrackingID are not grouped and are never
                // checked for mixed locations.
                var grouped = Updates.Where(u => u.TrackingID != null).GroupBy(u => u.TrackingID);
                // Validate does not assign the bag's TrackingID itself, so grouping uses the
                // TrackingID values the records carry.
                foreach (var g in grouped)
                {
                    var locations = g.Select(u => u.LocationId).Distinct().ToList();
                    if (locations.Count > 1)
                        errors.Add(new ValidationError(g.First().Id, ValidationErrorTypes.CannotHaveValues, FieldTypes.LocationID, locations[1].ToString(),
                                string.Format("Multiple Locations are not allowed for a single tracking ID: TrackingID={0}; Locations={1}",
                                    g.Key, string.Join(",", locations))));
                    else
                    {
                        // Rows already stored under this TrackingID but not in this batch must
                        // share the group's location; for example, batch Ids 5 and 6 at location 3
                        // against stored Id 8 at location 4 yield "3(ID:5) != 4(ID:8)".
                        var updateIds = g.Select(u => u.Id);
                        var existing = getter.FilterByTrackingId(g.Key.Value)
                            .Where(tip => !updateIds.Contains(tip.Id))
                            .FirstOrDefault(tip => tip.LocationId != g.First().LocationId);
                        if (existing != null)
                            errors.Add(new ValidationError(g.First().Id, ValidationErrorTypes.CannotHaveValues, FieldTypes.LocationID, locations[0].ToString(),
                                    string.Format("Multiple Locations are not allowed for a single tracking ID: TrackingID={0}; ", g.Key) +
                                    string.Format("{0}(ID:{1}) != {2}(ID:{3})", g.First().LocationId, g.First().Id, existing.LocationId, existing.Id)));
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// A known tag is rejected if it has no TrackingID or if its bag already holds tools in
        /// process. An unknown tag is rejected only when the auto-create parameter's ValueBoolean
        /// is explicitly false; a missing parameter or a null value passes, because the comparison
        /// with false is then not true.
        /// </summary>
        public static List<ValidationError> ValidateBagTag(DbConnection dbConnection, string bagTag)
        {
            var errors = new List<ValidationError>();
            var existing = new TagDb(dbConnection).GetByTag(bagTag);
            if (existing != null)
            {
                if (existing.TrackingID == null)
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.HasExtraValue, FieldTypes.TrackingID, bagTag));
                else if (new WcfToolInProcessGetter(dbConnection).FilterByTrackingId(existing.TrackingID.Value).Count > 0)
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.AlreadyExists, FieldTypes.TrackingID, bagTag));
            }
            else if (new ServiceParametersDb(dbConnection).Get(ParameterNamesService.TRACKING_BAGS_AUTO_CREATE)?.ValueBoolean == false)
                errors.Add(new ValidationError(-1, ValidationErrorTypes.DoesNotExist, FieldTypes.TrackingID, bagTag));

            return errors;
        }
    }
}
