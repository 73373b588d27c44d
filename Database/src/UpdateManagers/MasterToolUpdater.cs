using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlSystem;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
	/// <summary>
	/// Handles master tool updates from the WCF service
	/// </summary>
	public class MasterToolUpdater : IDbUpdateManager
	{
		private readonly List<WcfMasterToolUpdate> mUpdateList;
		private WcfMasterTool mPreviousItem;
		private readonly bool mIsServiceDb;
		private readonly bool mIsDeviceWithDb;
		ToolQuantityMonitorUpdater mQtyMonitorUpdater;
		private List<WcfUserDefinedField> mUserDefinedFields;
		private readonly IUserDefinedFieldCacheProvider mUdfCache;

		private List<WcfUserDefinedField> GetUserDefinedFields(DbConnection dbConnection)
		{
			// Filled once and then cached; the udf cache provider is used when there is one,
			// otherwise the list is read from the database.
			if (mUserDefinedFields == null)
			{
				if (mUdfCache != null)
				{
					mUserDefinedFields = mUdfCache.GetUserDefinedFieldCache(UserDefinedFieldTargets.MasterTools);
				}
				else
				{
					mUserDefinedFields = new Database.Getters.WcfUserDefinedFieldGetter(dbConnection)
						.FilterByTargetTable(UserDefinedFieldTargets.MasterTools);
				}
			}

			return mUserDefinedFields;
		}

		public ConditionLocations ConditionLocation { get; } = ConditionLocations.Tool | ConditionLocations.MasterMaint |
															ConditionLocations.WcfMasterTool | ConditionLocations.WcfMasterMaint;

		/// <summary>
		/// Since we cannot iterate through all of the master tools
		/// (not all masters may have a tool) we need to be able to keep track
		/// of the tools that were updated as part of this logic so those tools
		/// can have their pending update users/devices updated on the WCF service
		/// </summary>
		public List<int> AffectedToolIds { get; } = new List<int>();

		/// <summary>
		/// Need to know the location of the device making the tool
		/// updates in order to call ManageUpdate 
		/// for the applicable tool updates
		/// </summary>
		private readonly int mDeviceLocationId = -1;

		private readonly List<WcfEventLog> mRecordedEvents = new List<WcfEventLog>();

		/// <param name="deviceDbLocationId">Only set this if running on a device (to update tools too). Otherwise leave off (null) if on the service db.</param>
		/// <param name="isServiceDb">true for a service db, false otherwise</param>
		public MasterToolUpdater(List<WcfMasterToolUpdate> updates, int? deviceDbLocationId, IUserDefinedFieldCacheProvider udfCache, bool isServiceDb)
		{
			mUpdateList = updates;
			mIsServiceDb = isServiceDb;
			mIsDeviceWithDb = deviceDbLocationId != null;
			// -1 means not running on a device; mIsDeviceWithDb is derived from the same argument,
			// so the two stay consistent.
			mDeviceLocationId = deviceDbLocationId ?? -1;
			mUdfCache = udfCache;
		}

		/// <summary>
		/// Gets the type of updates, so a logger can properly identify the updates
		/// being passed to it
		/// </summary>
		public string GetUpdateType()
		{
			return "MasterToolUpdater";
		}

		/// <summary>
		/// Gets a string representation of the items in the updates list
		/// </summary>
		public string GetUpdateInfo()
		{
			if (mUpdateList == null)
			{
				return "(Empty)";
			}

			return string.Join("\n", mUpdateList.Select(u => u.LogInfo()));
		}

		/// <summary>
		/// Gets a string representation of the object retrieved from the database
		/// before an update was applied.
		/// </summary>
		public string GetPreviousInfo()
		{
			return mPreviousItem?.LogInfo() ?? "(Empty)";
		}

		/// <summary>
		/// Logs the changes
		/// </summary>
		public List<WcfEventLog> LogChanges(ChangeLogging.LogInfo logInfo)
		{
			// This method always returns an empty list; the events are written during ManageUpdate
			// and exposed through RecordedEvents.
			return new List<WcfEventLog>();
		}

		/// <summary>
		/// Returns a list of the event logs recorded by this updater
		/// </summary>
		public List<WcfEventLog> RecordedEvents => mRecordedEvents;

		#region Validate
		/// <summary>
		/// Validates the master tool update
		/// </summary>
		public List<ValidationError> Validate(ChangeLogging.LogInfo logInfo)
		{
			var errors = new List<ValidationError>();

			if (mUpdateList != null)
			{
				foreach (var update in mUpdateList)
				{
					errors.AddRange(Validators.WcfMasterToolUpdateValidator.Validate(update, logInfo.DbConnection, mUdfCache, mIsServiceDb));
				}
			}

			return errors;
		}
		#endregion

		#region Manage Update
		/// <summary>
		/// Manage the master tool update
		/// </summary>
		public void ManageUpdate(ChangeLogging.LogInfo logInfo)
		{
			#region Guard clause
			// A null list means there is nothing to apply; an empty list simply does nothing in
			// the loop.
			if (mUpdateList == null) { return; }
			#endregion
			var mtUpdater = new Database.Update.MasterToolDb(logInfo.DbConnection, mIsServiceDb, mUdfCache);
			var pendDb = new Database.Update.PendingUpdateDb(logInfo.DbConnection);
			var eventLogDb = new Database.Update.EventLogDb(logInfo.DbConnection, mIsServiceDb);
			var curTime = DateTime.UtcNow;
			var mtUpdateGetter = new Database.Getters.WcfMasterToolGetter(
				logInfo.DbConnection, mUdfCache);
			var mtDataUpdater = new Database.Update.MasterToolsDataDb(logInfo.DbConnection);
			var mtDataGetter = new Database.Getters.WcfMasterToolDataGetter(logInfo.DbConnection);
			var tUpdater = new Database.Update.ToolsDb(logInfo.DbConnection, mIsServiceDb);

			foreach (var update in mUpdateList)
			{
				#region Conflict Checking
				//The local tags are maintained separately so on the local device we don't want to update the masterTag
				//If updated here we could potentially be setting the tag to something wrong
				//Clearing this here will make sure that doesn't happen
				if (!mIsServiceDb)
				{
					// Only runs off the service db, where tags are kept locally; the service value
					// for this master's tag is cleared before the master row is written.
					if (update.MasterTool?.Tag != null)
					{
						mtUpdater.ClearTagNotAssignedToMasterTool(update.MasterTool.Id, update.MasterTool.Tag);
					}
				}
				#endregion

				// Stays set after the loop, so GetPreviousInfo reports the state before the last
				// update in the list.
				mPreviousItem = mtUpdateGetter.GetByPrimaryKey(update.Id);
				if (mPreviousItem == null) //new
				{
					mtUpdater.Add(update.MasterTool);
				}
				else if ((mPreviousItem.Deactivated == false) &&
						 (update.MasterTool?.Deactivated == true))
				{
					// make sure it gets cleared from the device
					update.MasterTool.IssueVerify = null;
					update.MasterTool.ReturnVerify = null;

					//we cannot send Master.Deactivated = true without clearing 
					//out all other pending updates and associated items
					update.MasterMaintenances = Array.Empty<WcfMasterMaintenance>();
					update.Certifications = Array.Empty<int>();
					update.KitTemplate = Array.Empty<WcfMasterToolParentChild>();

					//remove any kit or location relations as well
					var allParChilds = new Database.Getters.WcfMasterToolParentChildGetter(logInfo.DbConnection)
						.FilterByChildId(update.Id);

					foreach (var parChild in allParChilds)
					{
						mRecordedEvents.Add(
							MasterToolParentChildLogBuilder.Removed(logInfo.LogTime, logInfo.EmployeeId, parChild.ParentId, parChild.ChildId,
								parChild.LocationGenericsId));
					}

					// Removal events are recorded first because the relations can no longer be
					// read once this delete has run.
					new Database.Update.MasterToolsParentChildDb(logInfo.DbConnection).DeleteByChildId(update.Id);

					//Delete any reorder points - require that the device sends the updated tool quantity monitors along with the master tool.
					var qtyMonitors = new Database.Update.ToolQuantityMonitorsDb(logInfo.DbConnection).GetListOfAllForLocation(EventLog.ROOT_LOCATION_ID, update.Id);
					// Marks every reorder point of this master at the root location for deletion
					// and sends them on as the update's quantity monitors, so the quantity monitor
					// step further down removes them on the service db.
					qtyMonitors.ForEach(qm => qm.Delete());
					update.ToolQuantityMonitors = qtyMonitors.ToArray();

					mtUpdater.Update(update.MasterTool);
				}
				else if (update.MasterTool != null)
				{
					mtUpdater.Update(update.MasterTool);
					if (!mIsServiceDb)
					{
						//MasterTool update from the service, add to AffectedToolIds
						//so the device will update all of the tools affected (whose defaults may have been changed)
						AffectedToolIds.AddRange(tUpdater.GetActiveIdForMasterToolId(update.Id));
					}
				}

				#region Maintenance
				if (update.MasterMaintenances != null)
				{
					var maintUpdater = new Database.Update.MasterMaintenanceDb(logInfo.DbConnection, mIsServiceDb);
					// The tool maintenance db is always opened with false, so instance changes are
					// handled the same way on the service and on devices.
					var toolMaintUpdater = new Database.Update.ToolMaintenanceDb(logInfo.DbConnection, false);
					var events = new List<WcfEventLog>();

					var existingMaints = maintUpdater.GetListForMasterToolId(update.Id);
					//There shouldn't be new or old ones that were not sent.
					//To be sure, will just clear them out
					var missingOldMaints = existingMaints.Where(em =>
						update.MasterMaintenances.Any(m => m.Id == em.Id) == false);

					//remove ones that don't exist anymore
					foreach (var maint in missingOldMaints)
					{
						//clear instances from all tools
						toolMaintUpdater.DeleteForToolInstances(maint.Id);

						//log event on service
						if (mIsServiceDb)
						{
							events.Add(
								MasterMaintenanceLogBuilder.Deleted(logInfo.LogTime, logInfo.EmployeeId, update.Id, (maint.CustomText).ToString()));
						}


						//delete from db
						maintUpdater.Delete(maint);
					}

					//add new ones
					var newMaints = update.MasterMaintenances.Where(um =>
						existingMaints.Any(em => em.Id == um.Id) == false);
					foreach (var maint in newMaints)
					{
						// Incoming maintenances may not carry the owner id, and the instance
						// fan-out below reads it from here.
						maint.MasterToolId = update.Id;

						//Add to events
						if (mIsServiceDb)
						{
							events.AddRange(Database.ChangeLogging.MasterMaintenanceChangeLogger.LogChanges(maint, null,
								logInfo, mIsServiceDb));
						}

						//add to db
						maintUpdater.Add(maint);

						//add to all tool instances
						toolMaintUpdater.AddForAllMasterToolInstances(maint.ConvertToNewToolMaintenance(-1),
							maint.MasterToolId);
					}

					//update applicable tools in db
					var updateMaints = update.MasterMaintenances.Where(m =>
						existingMaints.Any(em => m.Id == em.Id));

					foreach (var maintUpdate in updateMaints)
					{
						//Add to events
						if (mIsServiceDb)
						{
							events.AddRange(
								Database.ChangeLogging.MasterMaintenanceChangeLogger.LogChanges(maintUpdate,
									existingMaints.First(em => em.Id == maintUpdate.Id), logInfo, mIsServiceDb));
						}

						maintUpdater.Update(maintUpdate);

						// Only the warning days reach the existing tool instances; other changed
						// fields are stored on the master maintenance alone.
						toolMaintUpdater.UpdateWarningDateForAllMasterMaintInstances(maintUpdate.WarningDays,
							maintUpdate.Id);
					}

					// the service currently doesn't save tool maintenance events
					// doesn't hurt to have them in case the log is viewed on the service
					if (mIsServiceDb)
					{
						var eventLogDbTmp = new Database.Update.EventLogDb(logInfo.DbConnection, mIsServiceDb);
						foreach (var eventLog in events)
						{
							eventLogDbTmp.AddEventLog(eventLog);
						}

						mRecordedEvents.AddRange(events);
					}
				}
				#endregion

				#region Certifications
				if (update.Certifications != null)
				{
					if (mIsServiceDb)
					{
						//log changes before updating db
						if (update.Certifications != null)
						{
							var existingCerts = new Database.Getters.MasterTools_CertificationsGetter(logInfo.DbConnection)
								.FilterByMasterToolId(update.Id).Select(c => c.Id2).ToList();
							// Certification sets are compared as plain ids, so duplicate ids in
							// the update collapse to one event.
							var addedCerts = update.Certifications.Except(existingCerts).ToList();
							var deletedCerts = existingCerts.Except(update.Certifications).ToList();

							var certGetter = new Database.Getters.WcfCertificationGetter(logInfo.DbConnection);
							var events =
								addedCerts.Select(c => MasterTools_CertificationsLogBuilder.Added(logInfo.LogTime, logInfo.EmployeeId, update.Id, certGetter.GetByPrimaryKey(c)?.DisplayName))
									.Concat(deletedCerts.Select(c => MasterTools_CertificationsLogBuilder.Deleted(logInfo.LogTime, logInfo.EmployeeId, update.Id, certGetter.GetByPrimaryKey(c)?.DisplayName)))
									.ToList();

							var eventLogDbTmp = new Database.Update.EventLogDb(logInfo.DbConnection, mIsServiceDb);
							foreach (var eventLog in events)
							{
								eventLogDbTmp.AddEventLog(eventLog);
							}

							mRecordedEvents.AddRange(events);
						}
					}

					new Database.Update.MasterTools_CertificationsDb(logInfo.DbConnection)
						.UpdateCertificationsForMasterTool(update.Id, update.Certifications.ToList());
				}
				#endregion

				#region Kit Template
				//If a Master Tool is NOT Kit type, it cannot actually have child parts. Therefore, MasterToolParentChild Records should NEVER exist for it.
				//Enforce this restriction in AppServices.
				if (update.KitTemplate != null && (update.MasterTool?.IssueBehavior ?? mPreviousItem?.IssueBehavior) == IssueBehavior.KitTemplate)
				{
					var events = new List<WcfEventLog>();
					var updater = new Database.Update.MasterToolsParentChildDb(logInfo.DbConnection);

					// have to ensure parent ids are set
					foreach (var mtpc in update.KitTemplate)
					{
						mtpc.ParentId = update.Id;
					}

					#region Kit Template Log Changes            
					if (mIsServiceDb)
					{
						//log changes before updating db, since updating db will change some 
						//aspect of logging calculations
						var existingParts = new Database.Getters.WcfMasterToolParentChildGetter(logInfo.DbConnection)
							.FilterByParentId(update.Id);
						// A part counts as removed when every incoming kit entry reports itself
						// unique against it, that is, when no incoming entry matches it.
						var removedParts = existingParts.Where(ot => update.KitTemplate.All(nt => nt.IsUnique(ot))).ToList();

						foreach (var removedPart in removedParts)
						{
							events.Add(
								MasterToolParentChildLogBuilder.Removed(logInfo.LogTime, logInfo.EmployeeId, removedPart.ParentId, removedPart.ChildId,
									removedPart.LocationGenericsId));
						}

						foreach (var kitTool in update.KitTemplate)
						{
							events.AddRange(ChangeLogging.MasterToolParentChildChangeLogger.LogChanges(kitTool,
								existingParts.FirstOrDefault(ot => ot.IsUnique(kitTool) == false), logInfo));
						}

						foreach (var eventLog in events)
						{
							eventLogDb.AddEventLog(eventLog);
						}

						mRecordedEvents.AddRange(events);
					}
					#endregion

					// removes all relations and re-inserts new values from the update
					updater.DeleteByParentId(update.Id);
					updater.Add(update.KitTemplate.ToList());

					// Runs after the kit rows have been replaced, so the tool change updater sees
					// the new template when it works out which parts the active tools now have to
					// drop.
					if (mIsDeviceWithDb)
					{
						//we need to check to see if there are any issued/non issued parts that are now required to be 
						//removed from the kit, and log the entry before we actually delete them from the database as such
						var toolUpdater = new Database.Update.ToolsDb(logInfo.DbConnection, false);
						var toolsAffected = toolUpdater.GetActiveIdForMasterToolId(update.Id);

						var toolChangeUpdates = toolsAffected.Select(id => new WcfToolChangeUpdate(id)).ToList();
						var toolChangeUpdater = new ToolChangeUpdater(toolChangeUpdates,
							new EventLogInfo { DeviceLocationId = mDeviceLocationId }, mUdfCache);
						toolChangeUpdater.ManageUpdate(logInfo);

						var toolEvents = toolChangeUpdater.LogChanges(logInfo);
						foreach (var eventLog in toolEvents)
						{
							eventLogDb.AddEventLog(eventLog);
						}

						mRecordedEvents.AddRange(toolEvents);
						mRecordedEvents.AddRange(toolChangeUpdater.RecordedEvents);
					}

					if (mIsServiceDb)
					{
						var pendUpdater = new Database.Update.PendingUpdateDb(logInfo.DbConnection);

						// MasterToolParentChild updates are included in the global sync
						pendUpdater.UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.MasterToolParentChild,
							update.Id, logInfo.LogTime));
					}
				}
				#endregion

				// Quantity monitors are only applied on the service db; on a device they are
				// ignored here.
				if (update.ToolQuantityMonitors != null && mIsServiceDb)
				{
					mQtyMonitorUpdater = new ToolQuantityMonitorUpdater(update.ToolQuantityMonitors);
					mQtyMonitorUpdater.ManageUpdate(logInfo);
					mQtyMonitorUpdater.CreatePendingUpdates(logInfo);

					var events = mQtyMonitorUpdater.LogChanges(logInfo);
					foreach (var eventLog in events)
					{
						eventLogDb.AddEventLog(eventLog);
					}

					mRecordedEvents.AddRange(events);
				}

				#region MasterTool Data
				if ((update.MasterToolData != null) && (mIsServiceDb || mIsDeviceWithDb))
				{
					// A brand-new master may not have an id on its data record yet, so the update
					// id is copied in.
					if (mPreviousItem == null)
					{
						update.MasterToolData.MasterToolId = update.Id;
					}

					// The previous data is read before the write, both to choose add or update and
					// to log the difference on the service db.
					var prevData = mtDataGetter.GetByPrimaryKey(update.Id);
					// When every data value is empty, the row is deleted instead of being stored
					// as empty.
					if (update.MasterToolData.AllValuesEmpty)
					{
						mtDataUpdater.Delete(update.Id);
					}
					else
					{
						if (prevData == null)
						{
							mtDataUpdater.Add(update.MasterToolData);
						}
						else
						{
							mtDataUpdater.Update(update.MasterToolData);
						}
					}

					if (mIsServiceDb)
					{
						// Queued with the single timestamp taken before the loop, so every pending
						// update in this batch shares one time.
						pendDb.UpdateForActiveDevices(
							new WcfPendingUpdate(PendingUpdateTypes.MasterToolData, update.Id, curTime));

						var events = ChangeLogging.MasterToolsDataChangeLogger.LogChanges(update.MasterToolData, prevData, logInfo);
						events.ForEach(log =>  eventLogDb.AddEventLog(log));
						mRecordedEvents.AddRange(events);
					}
				}
				#endregion

				if (mIsServiceDb)
				{
					// A pending master update is queued for active devices on every service
					// update, even when only child collections were sent.
					pendDb.UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.MasterTool, update.Id, curTime));

					//log changes so we don't have to redo it for each set of differences being uploaded
					if (update.MasterTool != null)
					{
						// The user defined field list is loaded at most once per updater and
						// reused for every update in the batch.
						var events = ChangeLogging.MasterToolChangeLogger.LogChanges(update.MasterTool, mPreviousItem, logInfo, GetUserDefinedFields(logInfo.DbConnection));

						foreach (var eventLog in events)
						{
							eventLogDb.AddEventLog(eventLog);
						}

						mRecordedEvents.AddRange(events);
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Builds a full update for one master from the store, suitable for sending to a device. It
		/// returns null when the id does not exist, and fetches the data row only when includeData
		/// is set.
		/// </summary>
		public static WcfMasterToolUpdate GetMasterToolUpdate(int id, DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache, bool includeData = false)
		{
			var maintDb = new Database.Update.MasterMaintenanceDb(dbConnection, true);

			var mtDb = new Database.Getters.WcfMasterToolGetter(dbConnection, udfCache);
			var mt = mtDb.GetByPrimaryKey(id);
			if (mt == null)
			{
				Log.Write(Log.Type.ERROR, "MasterTool id {0} does not exist for id = ", id);
				return null;
			}

			// Unlike GetUserDefinedFields, this needs a udfCache that is not null.
			var forAllUdfs = udfCache.GetUserDefinedFieldCache(UserDefinedFieldTargets.MasterTools);
			var masterToolUpdate = new WcfMasterToolUpdate(mt, forAllUdfs.Select(u => u.ID).ToArray())
			{
				MasterMaintenances = maintDb.GetListForMasterToolId(id).ToArray(),
				Certifications = new Database.Getters.MasterTools_CertificationsGetter(dbConnection).FilterByMasterToolId(id)
									.Select(c => c.Id2).ToArray()
			};
			
			// The kit template is only included for kit masters, which matches the rule enforced
			// when updates are applied.
			if (mt.IssueBehavior == IssueBehavior.KitTemplate)
			{
				masterToolUpdate.KitTemplate = new Database.Getters.WcfMasterToolParentChildGetter(dbConnection).FilterByParentId(mt.Id).ToArray();
			}

			if (includeData)
			{
				masterToolUpdate.MasterToolData = new Database.Getters.WcfMasterToolDataGetter(dbConnection).GetByPrimaryKey(mt.Id);
			}

			return masterToolUpdate;
		}
	}
}
