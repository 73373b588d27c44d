/*
 * Pushes locally changed tools to the service in batches and writes the service's answer back to
 * the local database. SyncWithService reads all pending updates over one connection. For each
 * batch of BatchSize it calls ToolUpdateToServiceHandleInfoConflict, then stores the results and
 * any generated event logs inside a transaction. When the service rejects a batch for duplicate
 * Tag, ColorId or CustomerID values, the helper nulls those fields, adds a status and event logs
 * recording the clearing, and retries the batch once.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.ServiceModel;
using Database;
using Database.Update;
using Common;
using System.Transactions;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.Events.Device;
using ToolControlSystem.EventLog.DbChange;

namespace GuiShared.ServiceInterface
{
	public class DeviceToolSyncer
	{
		const int BatchSize = 100;
		/// <summary>
		/// Status id that is added to a tool when one of its values is cleared because of a
		/// uniqueness conflict.
		/// </summary>
		const int ToServiceSyncConflictInfoClearStatusId = 31;
		
		public void SyncWithService(IDeviceService service, DbConnectionStringBuilder dbConnectionString, int employeeId, IUserDefinedFieldCacheProvider udfCache)
		{
			Log.Write("About to sync tools to service");

			List<WcfToolUpdate> localChanges; // get data from local db in a series first then pass to the service in batches to avoid memory problems/crash when trying to sync a lot of tools at once
			using (var dbConnection = DalFactory.GetDbConnection(dbConnectionString))
			{
				dbConnection.Open();
				localChanges = new DeviceToolSyncDb(dbConnection, employeeId, udfCache).GetToolSyncInfoForService();
			}
			var count = localChanges.Count;
			Log.Write($"Syncing {count} local tools to service in batches of {DeviceToolSyncer.BatchSize}");

			// For example, 250 updates give batches starting at 0, 100 and 200, and the last batch
			// holds 50; with zero updates the loop never runs.
			for (int batchStartIndex = 0; batchStartIndex < count; batchStartIndex += DeviceToolSyncer.BatchSize) //start work on the next batch of tools to sync start at 0, 100,...
			{
				var toolUpdateList = localChanges.Skip(batchStartIndex).Take(DeviceToolSyncer.BatchSize).ToList(); //get the next 100
				Log.Write($"Syncing local tools starting at index {batchStartIndex}");
				var (conflictUniqueFixes, serviceEventLogs) = ToolUpdateToServiceHandleInfoConflict(toolUpdateList,
					service, out var syncResults);
				// Each batch is remapped in its own transaction on a fresh connection, so an
				// exception in a later batch leaves the earlier batches saved.
				using (var scope = new TransactionScope())
				{
					using (var dbConnection = DalFactory.GetDbConnection(dbConnectionString))
					{
						dbConnection.Open();
						new DeviceToolSyncDb(dbConnection, employeeId, udfCache)
							.RemapDeviceTools(syncResults, serviceEventLogs, true); // save the new service tool ids
					}
					scope.Complete();
				}
			}

			Log.Write("Done syncing tools to service");
		}

		/// <summary>
		/// Returns whether any uniqueness conflict was corrected, together with the event logs to
		/// save; syncResults receives the service reply. Every failure path throws instead of
		/// returning.
		/// </summary>
		public static (bool, List<WcfEventLog>) ToolUpdateToServiceHandleInfoConflict(List<WcfToolUpdate> toolUpdates, IDeviceService service, out List<WcfToolUpdate> syncResults)
		{
			bool conflictUniqueFixes = false;
			List<WcfEventLog> serviceEventLogs = new List<WcfEventLog>();
			syncResults = null;
			try
			{
				syncResults = service.UpdateTools(toolUpdates);
			}
			catch (FaultException<CustomFault> ex1)
			{
				// Only a fault that carries validation errors is corrected; any other fault is
				// rethrown as ToolControlException with its condition.
				if (ex1.Detail.ValidationErrors != null && ex1.Detail.ValidationErrors.Length > 0)
				{
					//find business rule breaks and try to correct them.
					Log.Write(Log.Type.Warning, $"Received {ex1.Detail.ValidationErrors.Length} validation errors from service, attempting to correct");
					conflictUniqueFixes = true;
					var now = DateTime.UtcNow;
					foreach (var validationError in ex1.Detail.ValidationErrors)
					{
						Log.Write(validationError.LogInfo());
						// Errors are handled in order, so an error of another type ends the method
						// with a validation exception even if fields of earlier tools in
						// toolUpdates were already cleared.
						if (validationError.Type == ValidationErrorTypes.NotUnique)
						{
							var problemToolUpdate = toolUpdates.FirstOrDefault(ltu => ltu.ToolID == validationError.ItemId);
							if (problemToolUpdate != null)
							{
								var fieldDescription = "";
								switch (validationError.Field)
								{
									case FieldTypes.Tag:
										problemToolUpdate.Tool.Tag = null;
										fieldDescription = GUIStrings.Tag;
										break;
									case FieldTypes.ColorId:
										problemToolUpdate.Tool.ColorTag = null;
										fieldDescription = GUIStrings.ColorIdTag;
										break;
									case FieldTypes.CustomerID:
										problemToolUpdate.Tool.CustomerID = null;
										fieldDescription = GUIStrings.CustomerId;
										break;
									default:
										Log.Write(Log.Type.Error, "Unexpected field identified as NotUnique");
										throw new ToolControlException(new ConditionInfo(ConditionCodes.DataError, ConditionLocations.UnexpectedUniqueValidationFieldType, validationError.Field.ToString()));
								}
								// The log records whether the tool sits in a pocket, the owner id
								// holding the clashing value, and that value.
								serviceEventLogs.Add(ToolSyncLogBuilder.InfoClearedDueToConflict(now, 
									problemToolUpdate.Tool.DeviceLocationID, problemToolUpdate.Tool.HomeLocationID, problemToolUpdate.Tool.PocketID != null, 
									problemToolUpdate.ToolID, validationError.UniqueOwnerId, fieldDescription, validationError.ViolationValue));
								// The conflict status is added at most once per tool, so a tool
								// with several cleared fields gets one status and one status event
								// log.
								if (!(problemToolUpdate.ToolStatuses?.Any(s => s.StatusID == ToServiceSyncConflictInfoClearStatusId && s.ToolID == problemToolUpdate.ToolID) ?? false))
								{
									var toolStatuses = problemToolUpdate.ToolStatuses?.ToList() ?? new List<WcfToolStatus>();
									toolStatuses.Add(new WcfToolStatus(problemToolUpdate.ToolID, ToServiceSyncConflictInfoClearStatusId, now));
									// A new array replaces ToolStatuses because an array cannot
									// grow and the property may be null.
									problemToolUpdate.ToolStatuses = toolStatuses.ToArray();
									serviceEventLogs.Add(ToolStatusLogBuilder.Added(null, null, problemToolUpdate.ToolID,
										problemToolUpdate.Tool.HomeLocationID, null,
										ToServiceSyncConflictInfoClearStatusId,
										new EventLogInfo
										{
											DeviceLocationId = problemToolUpdate.Tool.DeviceLocationID
										},
										now));
								}
							}
							else
							{
								Log.Write(Log.Type.Error, "Could not find toolID to correct validation error");
								throw new ToolControlException(new ConditionInfo(ConditionCodes.DataError,
									ConditionLocations.ProblemToolUpdateNotFoundForValidationError, validationError.ItemId.ToString()));
							}
						}
						else
						{
							throw new ToolControlValidationException(ex1.Detail.Condition.Location, ex1.Detail.ValidationErrors.ToList());
						}
					}
					Log.Write("Retrying inventory sync");
					// A second failure is not corrected again; its fault condition is thrown as
					// ToolControlException.
					try
					{
						syncResults = service.UpdateTools(toolUpdates);
					}
					catch (FaultException<CustomFault> ex2)
					{
						throw new ToolControlException(ex2.Detail.Condition);
					}
				}
				else
				{
					throw new ToolControlException(ex1.Detail.Condition);
				}
			}
			catch (CommunicationObjectFaultedException ex)
			{
				Log.Write(Log.Type.Error, ex.Message);
				throw;
			}
			catch (CommunicationObjectAbortedException ex)
			{
				Log.Write(Log.Type.Error, ex.Message);
				throw;
			}
			catch (Exception ex)
			{
				Log.Write(ex);
				throw;
			}

			return (conflictUniqueFixes, serviceEventLogs);
		}
	}
}
