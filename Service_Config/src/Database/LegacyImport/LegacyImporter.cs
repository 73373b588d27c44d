/*
 * Moves a legacy service's exported data into the current database as a background overlay.
 * Activate asks for import options and then for a data file, and the exported data is read from
 * the chosen file's directory. If a mapping file from an earlier run is found there, the user must
 * confirm before continuing. A thread-pool worker then stops the running service, runs every
 * import step in one transaction on one connection, and restarts the service. The steps run in a
 * fixed order because later ones look up the legacy-to-new id dictionaries that earlier ones fill.
 * Records that fail validation are logged and skipped, and the run continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Transactions;

using Common;
using ToolControlGUI;
using ToolControlOperations;
using ToolControlService.UpdateManagers;
using ToolControlService.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

using GuiShared;
using GuiShared.ViewModels;
using Service_Config.UserControls;

using ToolControlGUI.Shared.FileManagement;
using ToolControlGUI.Parameters;

using Database;
using Database.ChangeLogging;
using Database.Constants;
using Database.Getters;
using Database.UserDefinedFields;
using Database.Validators;
using Database.Update;

using MigrationLegacyService;
using MigrationLegacyService.LegacyClasses;

namespace Service_Config.Database.LegacyImport
{
	/// <summary>
	/// Holds all state for one import run. The mapping dictionaries are filled step by step inside
	/// ExecuteImporter, so each is only meaningful after the step that builds it has run.
	/// </summary>
	public class LegacyImporter : AbstractBackgroundWithUpdatesOverlayVM
	{
		/// <summary>
		/// Set only by the internal constructor; when true, a successful run neither restarts the
		/// service nor ends the process, leaving that to the caller.
		/// </summary>
		private readonly bool mIsTestMode;
		/// <summary>
		/// Invoked from OnFinished; null in test mode, where the null-conditional call skips it.
		/// </summary>
		private readonly Action mCallback;

		/// <summary>
		/// Passed to every LocationServiceUpdater; the test constructor leaves it null.
		/// </summary>
		private readonly IUserDefinedFieldCacheProvider mUdfCache;

		/// <summary>
		/// Directory of the picked file. It is where the exported data and EmployeeImages are read
		/// from, and where the employee mapping is written back at the end.
		/// </summary>
		private string mImportDirectoryPath;

		/// <summary>
		/// Captured before the service is stopped so FinishProcessWithServiceRestart restarts only
		/// a service that was running when the import began.
		/// </summary>
		private ServiceControllerStatus mInitialServiceStatus;

		private ImportOptions mImportOptions;
		/// <summary>
		/// Legacy zone id to new sub-location id; built only when ImportZones is set, and every
		/// lookup into it is guarded by the same option.
		/// </summary>
		private Dictionary<int, int> mLegacyZoneMapping;
		/// <summary>
		/// Legacy employee id to new employee id; it decides which group memberships and images are
		/// kept and is serialized at the end of ExecuteImporter.
		/// </summary>
		private Dictionary<int, int> mLegacyEmployeeMapping;
		/// <summary>
		/// Legacy parent id to new location id, paired with that parent's WorkOrderEntryEnabled
		/// flag.
		/// </summary>
		private Dictionary<int, IdWithOption> mLegacyParentLocationMapping;
		/// <summary>
		/// Legacy child id to new generic location id, paired with the child's
		/// WorkOrderEntryEnabled flag, which becomes the junction's WorkOrderEnabled value.
		/// </summary>
		private Dictionary<int, IdWithOption> mLegacyChildLocationMapping;
		/// <summary>
		/// Legacy local file server id to new file server id, filled by ImportLocalFileServers.
		/// </summary>
		private Dictionary<int, int> mLegacyLocalFileServerMapping;

		/// <summary>
		/// Progress state shared by ResetImportCount, IncrementImportCount and SummaryImportCount;
		/// it describes one import step at a time, the one most recently reset.
		/// </summary>
		private int mImportCount;
		private int mImportTotal;
		/// <summary>
		/// Replaced by every ResetImportCount call, whose own default is 10.
		/// </summary>
		private int mRefreshInterval = 1;
		private string mImportObjectName = "";

		public LegacyImporter(IServiceConfigScreenManager manager, Action callback) : base(manager)
		{
			mCallback = callback;
			// The cache is built from the manager's connection string, separate from the
			// connection the import itself opens.
			mUdfCache = new UdfCacheManager(mManager.DbConnectionString, false);
		}

		/// <summary>
		/// Test constructor: no callback, no UDF cache, and the import does not restart the
		/// service or end the process.
		/// </summary>
		internal LegacyImporter(IServiceConfigScreenManager manager) : base(manager)
		{
			mCallback = null;
			mUdfCache = null;

			mIsTestMode = true;
		}

		protected override void OnFinished()
		{
			// The callback runs before the base finishing logic.
			mCallback?.Invoke();
			base.OnFinished();
		}

		public override void Activate()
		{
			// Starts the chain of prompts: options, then data file, then an optional confirmation,
			// then the background import.
			PromptUserToSelectImportOptions();
		}

		private void PromptUserToSelectImportOptions()
		{
			// The options dialog calls OnUserOptionsSelected with the chosen options, or with null
			// when the user cancels.
			new LegacyImportOptionsSelectVM(OnUserOptionsSelected, mManager).Launch();
		}

		private void OnUserOptionsSelected(ImportOptions selectedOptions)
		{
			// Null options means the dialog was cancelled, so the process ends without importing
			// anything.
			if (selectedOptions == null)
			{
				EndProcess(GUIStrings.Cancelled, false);
				return;
			}
			else
			{
				SetImportOptions(selectedOptions);
				PromptUserToSelectImportData();
			}
		}

		private void PromptUserToSelectImportData()
		{
			// The picker hands back a file path, or null on cancel; only the directory of the
			// chosen file is used later.
			new FilePickerOverlayVM(GUIStrings.Select + ": " + GUIStrings.Data, 
			                        FilePickerTypes.FileSelect, true, OnImportDataSelected, mManager, "ID.bin").Launch();
		}

		private void OnImportDataSelected(string importFileName)
		{
			if (importFileName == null)
			{
				EndProcess(GUIStrings.Cancelled, false);
				return;
			}

			// Reading and parsing the export can throw; in that case the second delegate ends the
			// process with Error instead of continuing.
			ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.LegacyDatabaseImporter_OnImportDataSelected, mManager,
				delegate
				{
					mImportDirectoryPath = Path.GetDirectoryName(importFileName);
					// The whole export is read from the directory, not just from the selected
					// file.
					LegacyServiceData legacyData = Serializer.ReadFromFiles(mImportDirectoryPath);
					string serviceName = legacyData.ServiceName;

					// Earlier messages are cleared so the status list shows only this run.
					StatusMessages.Clear();
					AddStatusMessage(GUIStrings.Importing + ": " + GUIStrings.ServiceName + " " + serviceName);

					CheckForPreviouslyImportedMarker(legacyData);
				},
				delegate { EndProcess(GUIStrings.Error, false); }
			);
		}

		private void CheckForPreviouslyImportedMarker(LegacyServiceData legacyData)
		{
			// ExecuteImporter writes EmployeeMapping.bin into this directory at the end of a run,
			// so its presence means this export was imported before and another run would create
			// the records again.
			bool justImported = File.Exists(Path.Combine(mImportDirectoryPath, "EmployeeMapping.bin"));
			if (justImported)
			{
				// The dialog's bool result is forwarded with the already-loaded data, so the files
				// are not read a second time.
				new DialogOverlayVM(GUIStrings.LegacyImport_AreYouSure, mManager, delegate(bool x) {OnUserAreYouSureResponse(x, legacyData);}, 0, false, 28d).Launch();
			}
			else
			{
				// Queued on the thread pool so stopping the service and running the long import do
				// not block the UI thread.
				ThreadPool.QueueUserWorkItem(ExecuteImporterWrapped, legacyData);
			}
		}

		private void OnUserAreYouSureResponse(bool confirmed, LegacyServiceData legacyData)
		{
			Log.Write($"User response {confirmed}");
			if (confirmed)
			{
				ThreadPool.QueueUserWorkItem(ExecuteImporterWrapped, legacyData);
			}
			else
			{
				EndProcess(GUIStrings.Cancelled, false);
			}
		}

		private void ExecuteImporterWrapped(object state)
		{
			// If anything below throws, the failure delegate still calls
			// FinishProcessWithServiceRestart(false), so a service stopped for the import is
			// started again.
			ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.LegacyDatabaseImporter_ExecutionBackgroundwork, mManager,
				delegate
				{
					// The import body runs inside SqlToToolControlWrapper under the same condition
					// location as the outer handler.
					global::Database.SqlErrorCatcher.SqlToToolControlWrapper(
						delegate
						{
							// The state is read before stopping the service; a service that was
							// not Running is neither stopped nor later restarted.
							mInitialServiceStatus = InfoVM.RefreshServiceStatus();
							if (mInitialServiceStatus == ServiceControllerStatus.Running)
							{
								AddStatusMessage(GUIStrings.StoppingService);
								InfoVM.SetServiceState("Tool Control System Service", false, mManager);
								// If the service did not reach Stopped, the import returns before
								// opening a connection, so the database is not changed.
								if (InfoVM.RefreshServiceStatus() != ServiceControllerStatus.Stopped)
								{
									EndProcess(GUIStrings.Failed + ": " + GUIStrings.StoppingService, false);
									return;
								}
							}

							// All steps share one transaction. If any step throws before Complete,
							// disposing the scope rolls back every record from every step. The
							// maximum timeout keeps a long import from timing out partway through.
							using (var scope = new TransactionScope(TransactionScopeOption.Required, TransactionManager.MaximumTimeout))
							{
								using (var conn = DalFactory.GetDbConnection(mManager.DbConnectionString))
								{
									conn.Open();
									// This LogInfo carries the open connection and one UTC
									// timestamp to every updater and validator in the run.
									var logInfo = new LogInfo(conn, 1, DateTime.UtcNow);
									// On success the service is restarted below, after the
									// transaction is completed; in test mode it is not.
									ExecuteImporter((LegacyServiceData)state, logInfo);
								}
								// Reached only when ExecuteImporter returns normally; records
								// skipped for validation errors do not throw, so they do not
								// prevent the commit.
								scope.Complete();
							}

							if (!mIsTestMode)
							{
								// Runs after the transaction is committed and disposed, so the
								// restarted service sees the imported data.
								FinishProcessWithServiceRestart(true);
							}
						}, ConditionLocations.LegacyDatabaseImporter_ExecutionBackgroundwork
					);
				},
				delegate { FinishProcessWithServiceRestart(false); }
			);
		}

		private void FinishProcessWithServiceRestart(bool success)
		{
			// Only a service this run stopped is started again; a failed start is reported as a
			// status line but does not change the success or error outcome.
			if (mInitialServiceStatus == ServiceControllerStatus.Running)
			{
				AddStatusMessage(GUIStrings.StartingService);
				InfoVM.SetServiceState("Tool Control System Service", true, mManager);
				if (InfoVM.RefreshServiceStatus() != ServiceControllerStatus.Running)
				{
					AddStatusMessage(GUIStrings.Failed + ": " + GUIStrings.StartingService);
				}
			}

			if (success)
			{
				EndProcess(GUIStrings.Finished, true);
			}
			else
			{
				EndProcess(GUIStrings.Error, false);
			}
		}

		#region Actual Import

		/// <summary>
		/// Internal so a test can set options directly instead of going through the options dialog.
		/// </summary>
		internal void SetImportOptions(ImportOptions options)
		{
			mImportOptions = options;
		}

		/// <summary>
		/// The order matters. Zones come first because employees, groups and parent locations read
		/// the zone mapping. Employees come before groups and images, and parent and child
		/// locations come before their junctions. Parameters and status types depend on no mapping.
		/// </summary>
		internal void ExecuteImporter(LegacyServiceData legacyData, LogInfo logInfo)
		{
			if (mImportOptions.ImportZones)
			{
				// When zones are skipped, mLegacyZoneMapping stays unassigned, and every later
				// zone lookup is skipped by the same option check.
				ImportZonesAsSubLocations(legacyData.ZoneList, logInfo);
			}
			ImportEmployees(legacyData.EmployeeList, logInfo);
			ImportGroups(legacyData.GroupList, legacyData.Employee_GroupList, legacyData.BoxProfileList, logInfo);
			ImportLocalFileServers(legacyData.LocalFileServerList, logInfo);
			ImportParentLocations(legacyData.ParentLocationList, logInfo);
			ImportChildLocations(legacyData.ChildLocationList, logInfo);
			ImportParentChildLocationJunction(legacyData.ParentLocation_ChildLocationList, logInfo);
			if (mImportOptions.ImportStatusTypes)
			{
				ImportStatusTypes(legacyData.StatusTypeList, logInfo);
			}
			ImportParameters(legacyData.ParameterList, legacyData.UserDomainList, logInfo);
			if (mImportOptions.ImportEmployeeImages)
			{
				ImportEmployeeImages(Path.Combine(mImportDirectoryPath, "EmployeeImages"), logInfo);
			}

			// Writing the employee mapping back leaves the marker file that
			// CheckForPreviouslyImportedMarker looks for on the next run.
			if (mImportDirectoryPath != null)
			{
				Serializer.SerializeEmployeeMappingData(mLegacyEmployeeMapping, mImportDirectoryPath);
			}
		}

		/// <summary>
		/// Adds a new status line for the step, which IncrementImportCount then replaces in place.
		/// Example: totalItems 25 with interval 10 shows 0/25, then 10/25, 20/25 and 25/25.
		/// </summary>
		private void ResetImportCount(string objectName, int totalItems, int refreshInterval = 10)
		{
			mImportCount = 0;
			mImportTotal = totalItems;
			mImportObjectName = objectName;
			mRefreshInterval = refreshInterval;
			AddStatusMessage($"{GUIStrings.Importing}: {mImportObjectName} {mImportCount}/{mImportTotal}");
		}

		private void IncrementImportCount()
		{
			mImportCount++;
			// The line is refreshed every refreshInterval items and always on the item that
			// reaches the total, so the last count is shown even when it is not a multiple of the
			// interval.
			if (mImportCount % mRefreshInterval == 0 || mImportCount == mImportTotal)
			{
				ReplaceStatusMessage($"{GUIStrings.Importing}: {mImportObjectName} {mImportCount}/{mImportTotal}");
			}
		}

		private void SummaryImportCount(int succeededImportCount)
		{
			// Replaces the progress line with the number that actually succeeded. For example, two
			// failed validations out of 25 zones show 23/25.
			ReplaceStatusMessage($"{GUIStrings.Import}: {mImportObjectName} {succeededImportCount}/{mImportTotal}");
		}

		#region Imports

		/// <summary>
		/// Each legacy zone becomes a sub-location directly under the root location, carrying the
		/// zone's name and description as notes.
		/// </summary>
		private void ImportZonesAsSubLocations(List<Zone> legacyZones, LogInfo logInfo)
		{
			ResetImportCount("Zones", legacyZones.Count);
			mLegacyZoneMapping = new Dictionary<int, int>(legacyZones.Count);

			foreach (Zone oldZone in legacyZones)
			{
				IncrementImportCount();

				var locationUpdate = new WcfLocationUpdate
				{
					Location = new WcfLocation(LocationTypes.SubLocation)
					{
						Name = oldZone.Name,
						Notes = oldZone.Description,
					},
					ParentId = EventLog.ROOT_LOCATION_ID,
				};
				var locationUpdater = new LocationServiceUpdater(locationUpdate, mUdfCache);

				// Only zones that pass validation get an entry. The id read back from
				// locationUpdate after the update is stored as the new id. Later steps index this
				// dictionary directly, so they rely on every referenced zone being present.
				if (ExecuteServiceUpdater(locationUpdater, logInfo))
				{
					mLegacyZoneMapping.Add(oldZone.Id, locationUpdate.Location.Id);
				}
			}
			SummaryImportCount(mLegacyZoneMapping.Count);
		}

		private void ImportEmployees(List<Employee> legacyEmployees, LogInfo logInfo)
		{
			// Only active employees count toward the total. The two skipped account numbers below
			// are counted in it but never incremented, so the live count can stop short of the
			// total.
			int mOogNumberOfValidEmployees = legacyEmployees.Count(e => e.Deactivated == false);
			ResetImportCount(GUIStrings.Employee, mOogNumberOfValidEmployees);

			// One DES decryptor is created for the whole loop and reused for every employee's
			// stored password.
			var unicodeEncoding = new UnicodeEncoding();
			using (var desDecryptorBase = new DESCryptoServiceProvider())
			using (ICryptoTransform decryptor = desDecryptorBase.CreateDecryptor(unicodeEncoding.GetBytes("Key0"), unicodeEncoding.GetBytes("Iv00")))
			{
				mLegacyEmployeeMapping = new Dictionary<int, int>(mOogNumberOfValidEmployees);
				foreach (Employee oldEmployee in legacyEmployees.Where(e => e.Deactivated == false))
				{
					// These two account numbers are skipped, compared case-insensitively, and get
					// no mapping entry.
					if (string.Equals(oldEmployee.EmployeeNumber, "WebService", StringComparison.OrdinalIgnoreCase) ||
					    string.Equals(oldEmployee.EmployeeNumber, "Superuser", StringComparison.OrdinalIgnoreCase))
					{
						Log.Write(Log.Type.INFO, $"Skipping employee with employeeNumber: {oldEmployee.EmployeeNumber} ");
						continue;
					}

					IncrementImportCount();

					var usersUpdate = new WcfEmployeeUpdate
					{
						Employee = new WcfEmployee
						{
							CustomerId = oldEmployee.EmployeeNumber,
							Title = oldEmployee.Title,
							FirstName = oldEmployee.FirstName,
							MiddleInitial = oldEmployee.MiddleInitial,
							LastName = oldEmployee.LastName,
							Deactivated = oldEmployee.Deactivated,
							Email = oldEmployee.Email,
							CellPhone = oldEmployee.CellPhone,
							Carrier = oldEmployee.Carrier,
							UserName = oldEmployee.UserName,
							ImageUpdated = mImportOptions.ImportEmployeeImages ? oldEmployee.ImageUpdated : default(DateTime?), 
							Badge = oldEmployee.BadgeNumber,
							HomeLocationId = EventLog.ROOT_LOCATION_ID,
						},
					};
					// The home location defaults to the root and is replaced by the zone's new
					// sub-location only when zones were imported and the employee had one.
					if (mImportOptions.ImportZones)
					{
						if (oldEmployee.ZoneId != null)
						{
							usersUpdate.Employee.HomeLocationId = mLegacyZoneMapping[oldEmployee.ZoneId.Value];
						}
					}

					// The stored password is Base64 DES ciphertext. It is decrypted and the plain
					// text is re-hashed with SaltedHasher. If the Base64 or the decryption fails,
					// the error is logged and the employee is still imported, just without an
					// access record.
					if ((oldEmployee.Deactivated == false) && (oldEmployee.Password != null) && (oldEmployee.Password.Length > 0))
					{
						try
						{
							string pwHash;
							using (var cryptStream = new CryptoStream(new MemoryStream(Convert.FromBase64String(oldEmployee.Password)), decryptor, CryptoStreamMode.Read))
							using (var streamReader = new StreamReader(cryptStream))
							{
								pwHash = SaltedHasher.GetHash(streamReader.ReadToEnd(), "SALT_PLACEHOLDER");
							}

							// legacy DB doesn't have forcePwChange, so set it to false since these were legacy employee settings
							usersUpdate.EmployeeAccess = new WcfEmployeeAccess
							{
								PwHash = pwHash,
								ForcePwChange = false,
							};
						}
						catch (Exception ex)
						{
							Log.Write(ex);
						}
					}

					// Make sure we set back to null if empty string when importing, so we don't fail on validator
					if (string.IsNullOrWhiteSpace(usersUpdate.Employee.UserName))
					{
						usersUpdate.Employee.UserName = null;
					}
					// Phone and carrier are kept only as a pair: a blank phone, or a missing or
					// zero carrier, clears both fields.
					if (string.IsNullOrWhiteSpace(usersUpdate.Employee.CellPhone) || usersUpdate.Employee.Carrier == null || usersUpdate.Employee.Carrier == 0)
					{
						usersUpdate.Employee.CellPhone = null;
						usersUpdate.Employee.Carrier = null;
					}

					var employeesUpdater = new EmployeeServiceUpdater(usersUpdate);

					// Employees that fail validation get no mapping, so their group memberships
					// and images are dropped later.
					if (ExecuteServiceUpdater(employeesUpdater, logInfo))
					{
						mLegacyEmployeeMapping.Add(oldEmployee.EmployeeId, usersUpdate.Employee.Id);
					}
				}
			}

			SummaryImportCount(mLegacyEmployeeMapping.Count);
		}

		/// <summary>
		/// Active legacy groups are recreated with members limited to employees imported in the
		/// previous step. When SplitGroupsByProfiles is set, a group may become one group per box
		/// profile.
		/// </summary>
		private void ImportGroups(List<Group> legacyGroups, List<Employee_Group> empGroupProfiles, List<BoxProfile> boxProfiles, LogInfo logInfo)
		{
			int mOogNumberOfValidGroups = legacyGroups.Count(e => e.Deactivated == false);
			ResetImportCount(GUIStrings.Group, mOogNumberOfValidGroups);

			foreach (Group group in legacyGroups.Where(g => g.Deactivated == false))
			{
				IncrementImportCount();

				// TryGetValue is used only as an existence test, to drop memberships of employees
				// that were not imported.
				var groupMemberships = empGroupProfiles.Where(egp => egp.GroupId == group.GroupId && mLegacyEmployeeMapping.TryGetValue(egp.EmployeeId, out var _)).ToList();

				if (mImportOptions.SplitGroupsByProfiles)
				{
					// Memberships are grouped by ProfileId. A split happens only with two or more
					// distinct profiles. For example, members under profiles 3 and 5 give two
					// groups with the profile names as suffixes, while members all under profile 3
					// keep one group under the original name.
					var profileGroups = groupMemberships.GroupBy(egp => egp.ProfileId).ToList();
					if (profileGroups.Count() > 1) // If we are actually splitting into multiple profiles
					{
						foreach (var profileGroup in profileGroups)
						{
							// Every ProfileId in the memberships must have a matching BoxProfile;
							// First throws otherwise, and that exception abandons the whole
							// transaction.
							var profile = boxProfiles.First(bp => bp.ProfileId == profileGroup.Key);
							ExecuteGroupUpdate(group, profile, profileGroup.Select(pg => mLegacyEmployeeMapping[pg.EmployeeId]), logInfo);
						}
					}
					else
					{
						ExecuteGroupUpdate(group, null, groupMemberships.Select(pg => mLegacyEmployeeMapping[pg.EmployeeId]), logInfo);
					}
				}
				else
				{
					ExecuteGroupUpdate(group, null, groupMemberships.Select(pg => mLegacyEmployeeMapping[pg.EmployeeId]), logInfo);
				}
			}
		}

		/// <summary>
		/// Builds and submits one new group. A profile, when given, is added to the name as a
		/// suffix, and the zone mapping may set the home location.
		/// </summary>
		private void ExecuteGroupUpdate(Group group, BoxProfile profile, IEnumerable<int> groupMembers, LogInfo logInfo)
		{
			var groupUpdate = new WcfGroupUpdate
			{
				Group = new WcfGroup
				{
					Deactivated = group.Deactivated,
					Name = group.Name,	//We aren't importing the description field, it was always populated by data from zone names, which we will be migrating to a separate location type
					HomeLocationId = EventLog.ROOT_LOCATION_ID,
				},
				Employees = groupMembers.ToList(),
			};
			if (profile != null)
			{
				groupUpdate.Group.Name = $"{groupUpdate.Group.Name}_{profile.Name}";
				// Only names that grow past 50 characters through the suffix are truncated and
				// de-duplicated; shorter names go to the updater as they are.
				if (groupUpdate.Group.Name.Length > 50)
				{
					Log.Write("Converted group name exceeds maximum, truncating value");
					groupUpdate.Group.Name = groupUpdate.Group.Name.Substring(0, 50);
					int i = 0;
					// While the validator reports a Name error, the last three characters are
					// replaced with a counter. Example: a 60-character name is cut to 50
					// characters, then tried as its first 47 plus 000, 001 and so on. After 999
					// the loop stops and keeps the last tried name.
					while (WcfGroupValidator.Validate(groupUpdate.Group, logInfo.DbConnection, true).Any(e => e.Field == FieldTypes.Name) && i < 1000 )
					{
						groupUpdate.Group.Name = $"{groupUpdate.Group.Name.Substring(0, 50 - 3)}{i:d3}";
						i++;
					}
					Log.Write($"Converted group new name: {groupUpdate.Group.Name}");
				}
			}
			if (mImportOptions.ImportZones)
			{
				if (group.ZoneId != null)
				{
					groupUpdate.Group.HomeLocationId = mLegacyZoneMapping[group.ZoneId.Value];
				}
			}
			var groupsUpdater = new GroupServiceUpdater(groupUpdate);
			ExecuteServiceUpdater(groupsUpdater, logInfo);
		}

		/// <summary>
		/// Each active parent becomes a Root-type location, under the root location or under its
		/// zone's sub-location when zones are imported.
		/// </summary>
		private void ImportParentLocations(List<ParentLocation> legacyParentLocations, LogInfo logInfo)
		{
			int mOogParentLocationCount = legacyParentLocations.Count(p => p.Deactivated == false);
			ResetImportCount("Parent Locations", mOogParentLocationCount);

			mLegacyParentLocationMapping = new Dictionary<int, IdWithOption>(mOogParentLocationCount);
			foreach (ParentLocation oldParentLocation in legacyParentLocations.Where(p => p.Deactivated == false))
			{
				IncrementImportCount();

				var locationUpdate = new WcfLocationUpdate
				{
					Location = new WcfLocation(LocationTypes.Root)
					{
						Name = oldParentLocation.Location,
					},
					ParentId = EventLog.ROOT_LOCATION_ID,
				};
				if (mImportOptions.ImportZones)
				{
					if (oldParentLocation.ZoneId != null)
					{
						locationUpdate.ParentId = mLegacyZoneMapping[oldParentLocation.ZoneId.Value];
					}
				}
				var locationUpdater = new LocationServiceUpdater(locationUpdate, mUdfCache);

				if (ExecuteServiceUpdater(locationUpdater, logInfo))
				{
					// The legacy WorkOrderEntryEnabled flag is kept beside the new id.
					mLegacyParentLocationMapping.Add(oldParentLocation.ParentId, new IdWithOption(locationUpdate.Location.Id, oldParentLocation.WorkOrderEntryEnabled));
				}
			}
			SummaryImportCount(mLegacyParentLocationMapping.Count);
		}

		/// <summary>
		/// Each active child becomes a generic location of Join type. After a successful update its
		/// Id is read back as the new id for the mapping.
		/// </summary>
		private void ImportChildLocations(List<ChildLocation> legacyChildLocations, LogInfo logInfo)
		{
			int mOogChildLocationCount = legacyChildLocations.Count(p => p.Deactivated == false);
			ResetImportCount("Child Locations", mOogChildLocationCount);

			mLegacyChildLocationMapping = new Dictionary<int, IdWithOption>(mOogChildLocationCount);
			foreach (var oldChildLocation in legacyChildLocations.Where(p => p.Deactivated == false))
			{
				IncrementImportCount();

				var newChildLocation = new WcfLocationGeneric(-1, oldChildLocation.Location, LocationGenericTypes.Join);
				var serviceUpdater = new LocationGenericServiceUpdater(newChildLocation);

				if (ExecuteServiceUpdater(serviceUpdater, logInfo))
				{
					mLegacyChildLocationMapping.Add(oldChildLocation.ChildId, new IdWithOption(newChildLocation.Id, oldChildLocation.WorkOrderEntryEnabled));
				}
			}
			SummaryImportCount(mLegacyChildLocationMapping.Count);
		}

		private void ImportParentChildLocationJunction(List<ParentLocation_ChildLocation> legacyJunctionList, LogInfo logInfo)
		{
			// Junction rows are grouped by legacy parent, and each group becomes one template. The
			// total counts every parent group, including parents that were not imported, which
			// count as progress but produce nothing.
			var junctionsByParentId = legacyJunctionList.GroupBy(lj => lj.ParentId).ToList();
			ResetImportCount(GUIStrings.WorkLocationTemplates, junctionsByParentId.Count());
			var junctionUpdates = new List<WcfTemplateUpdate>();
			// The getter uses the transaction's own connection, so it can read locations created
			// earlier in this run.
			var locationGetter = new WcfLocationGetter(logInfo.DbConnection, null, null);

			foreach (var templateGroup in junctionsByParentId)
			{
				IncrementImportCount();
				// Parents that were skipped or failed earlier have no mapping, and their junctions
				// are ignored.
				if (mLegacyParentLocationMapping.TryGetValue(templateGroup.Key, out var modernParentIdwOption))
				{
					var genericsList = new List<WcfTemplateGenericJunction>();

					foreach (ParentLocation_ChildLocation lj in templateGroup)
					{
						// Children without a mapping are dropped from the template, which can
						// leave it with fewer generics or none.
						if (mLegacyChildLocationMapping.TryGetValue(lj.ChildId, out var newChildIdWOption))
						{
							genericsList.Add(new WcfTemplateGenericJunction(newChildIdWOption.ModernId, newChildIdWOption.Option));
						}
					}

					// Sorting by GenericId lets AreIdenticalTemplateJunctions compare templates
					// position by position. For example, children (7,true),(4,false) and
					// (4,false),(7,true) both sort to (4,false),(7,true) and can share one
					// template.
					var currentGenerics = genericsList.OrderBy(mj => mj.GenericId).ToArray();
					WcfTemplateUpdate templateWithCurrentGenerics;
					if (mImportOptions.CombineIdenticalTemplates)
					{
						// Only templates created earlier in this run are candidates for reuse;
						// existing templates in the database are not searched.
						templateWithCurrentGenerics = junctionUpdates.FirstOrDefault(it => AreIdenticalTemplateJunctions(it.Generics, currentGenerics));
					}
					else
					{
						templateWithCurrentGenerics = null;
					}

					// The created parent location is loaded again so the template can be attached
					// to it and saved through a location update.
					var modernLocation = locationGetter.GetByPrimaryKey(modernParentIdwOption.ModernId);
					if (templateWithCurrentGenerics == null)
					{
						//It's a new one, create a template update and execute
						templateWithCurrentGenerics = new WcfTemplateUpdate
						{
							Name = modernLocation.Name + " Template",
							Generics = currentGenerics,
						};
						var templateUpdater = new LocationTemplateServiceUpdater(templateWithCurrentGenerics);
						// On validation failure the template is not recorded for reuse, and
						// continue skips the location update below.
						if (ExecuteServiceUpdater(templateUpdater, logInfo))
						{
							junctionUpdates.Add(templateWithCurrentGenerics);
						}
						else
						{
							//The updater and validator failed, so skip this template and don't set it up for the location
							continue;
						}
					}

					// The Id is read from the template update object after it was created or
					// reused.
					modernLocation.TemplateId = templateWithCurrentGenerics.Id;
					var locationUpdate = new WcfLocationUpdate
					{
						Location = modernLocation,
					};
					var locationUpdater = new LocationServiceUpdater(locationUpdate, mUdfCache);
					ExecuteServiceUpdater(locationUpdater, logInfo);
				}
			}
		}

		/// <summary>
		/// Matches when both arrays have the same length and equal GenericId and WorkOrderEnabled
		/// at every index. The inputs must already be sorted the same way.
		/// </summary>
		private bool AreIdenticalTemplateJunctions(WcfTemplateGenericJunction[] junction1, WcfTemplateGenericJunction[] junction2)
		{
			if (junction1.Length != junction2.Length)
			{
				return false;
			}

			for (int i = 0; i < junction1.Length; i++)
			{
				if (junction1[i].GenericId != junction2[i].GenericId || junction1[i].WorkOrderEnabled != junction2[i].WorkOrderEnabled)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Legacy status types are imported only when their id matches a shipped default. The
		/// default object is the base, and legacy behavior, text and color are laid over it.
		/// </summary>
		private void ImportStatusTypes(List<StatusType> legacyStatusTypes, LogInfo logInfo)
		{
			ResetImportCount(GUIStrings.StatusTypes, legacyStatusTypes.Count);

			var serviceDefaultStatusTypes = StatusTypeDefaults.GetDefaults();
			int counter = 0;
			foreach (StatusType legacyStatusType in legacyStatusTypes)
			{
				IncrementImportCount();

				var newStatusType = serviceDefaultStatusTypes.FirstOrDefault(dmt => dmt.Id == legacyStatusType.Id);

				if (newStatusType == null)
				{
					Log.Write($"Legacy status type id {legacyStatusType.Id} invalid, skipping import");
				}
				else
				{
					// Protected types keep their default behavior and text; only the background
					// color below can change them.
					if (newStatusType.Protected == false)
					{
						newStatusType.Behavior = TranslateLegacyStatusTypeToBehavior(legacyStatusType);
						if (newStatusType.Id != (int)StatusTypeIds.Lost)
						{
							//Lost Status Type's name and abbreviation strings, where user facing descriptions were on the clients for lost tool action.
							//The user defined names are not really displayed anywhere, it was lost abbreviation or (missing), and (user defined) - lost name.
							//These  properties is not editable in the service config program, so don't migrate them, since the user name would clobber the shipped clients' description.
							var nameText = new WcfCustomText
							{
								Localized = true,
								de = legacyStatusType.CommonNameDe,
								en = legacyStatusType.CommonNameEn,
								es = legacyStatusType.CommonNameEs,
								fr = legacyStatusType.CommonNameFr,
								it = legacyStatusType.CommonNameIt,
								ja = legacyStatusType.CommonNameJa,
								ko = legacyStatusType.CommonNameKo,
								pt = legacyStatusType.CommonNamePt,
								zh = legacyStatusType.CommonNameZh,
							};
							// An empty Japanese name marks an export from before ja, ko and zh
							// existed. Those three come from the defaults while the other
							// languages come from the legacy values.
							if (string.IsNullOrEmpty(legacyStatusType.CommonNameJa))
							{
								//We migrated an old database and they didn't support the new languages, still create text entries for those languages
								nameText.ja = newStatusType.NameText.ja;
								nameText.ko = newStatusType.NameText.ko;
								nameText.zh = newStatusType.NameText.zh;
							}
							newStatusType.NameText = nameText;
							var abbrevText = new WcfCustomText
							{
								Localized = true,
								de = legacyStatusType.AbbrvNameDe,
								en = legacyStatusType.AbbrvNameEn,
								es = legacyStatusType.AbbrvNameEs,
								fr = legacyStatusType.AbbrvNameFr,
								it = legacyStatusType.AbbrvNameIt,
								ja = legacyStatusType.AbbrvNameJa,
								ko = legacyStatusType.AbbrvNameKo,
								pt = legacyStatusType.AbbrvNamePt,
								zh = legacyStatusType.AbbrvNameZh,
							};
							if (string.IsNullOrEmpty(legacyStatusType.AbbrvNameJa))
							{
								//We migrated an old database and they didn't support the new languages, still create text entries for those languages
								abbrevText.ja = newStatusType.AbbrevText.ja;
								abbrevText.ko = newStatusType.AbbrevText.ko;
								abbrevText.zh = newStatusType.AbbrevText.zh;
							}
							newStatusType.AbbrevText = abbrevText;
						}
					}

					// Seven characters is taken as #RRGGBB and used directly. Nine characters has
					// two alpha digits after the '#', and Substring(3,6) drops them: #FF112233
					// becomes #112233. Any other length keeps the default color.
					legacyStatusType.BackgroundColor = legacyStatusType.BackgroundColor.Trim();
					if (legacyStatusType.BackgroundColor.Length == 7) //compatible color string
					{
						newStatusType.Background = legacyStatusType.BackgroundColor;
					}
					else if (legacyStatusType.BackgroundColor.Length == 9) //old database has alpha value in first byte, need to truncated it
					{
						newStatusType.Background = "#" + legacyStatusType.BackgroundColor.Substring(3,6);
					}
				}

				var serviceUpdater = new StatusTypeServiceUpdater(newStatusType);
				if (ExecuteServiceUpdater(serviceUpdater, logInfo))
				{
					counter++;
				}
			}

			// counter counts only status types whose update passed validation.
			SummaryImportCount(counter);
		}

		/// <summary>
		/// Each legacy local file server is recreated with its notes and path. Only successful
		/// updates get a mapping entry from the old id to the new id.
		/// </summary>
		private void ImportLocalFileServers(List<LocalFileServer> legacyLocalFileServers, LogInfo logInfo)
		{
			ResetImportCount(GUIStrings.LocalFileServers, legacyLocalFileServers.Count);
			mLegacyLocalFileServerMapping = new Dictionary<int, int>(legacyLocalFileServers.Count);

			foreach (LocalFileServer oldLocalFileServer in legacyLocalFileServers)
			{
				IncrementImportCount();

				var lfSrvrUpdate = new WcfLocalFileServer
				{
					Notes = oldLocalFileServer.Notes,
					ServerPath = oldLocalFileServer.ServerPath,
				};
				var lfSrvrUpdater = new LocalFileServerServiceUpdater(lfSrvrUpdate);

				if (ExecuteServiceUpdater(lfSrvrUpdater, logInfo))
				{
					mLegacyLocalFileServerMapping.Add(oldLocalFileServer.Id, lfSrvrUpdate.Id);
				}
			}
			SummaryImportCount(mLegacyLocalFileServerMapping.Count);
		}

		/// <summary>
		/// Parsed from the legacy parameter Name with Enum.TryParse, which is case-sensitive here,
		/// so each member must match the legacy name exactly.
		/// </summary>
		private enum AdminDbParameterNames
		{
			SmtpHost,					// Updated/string
			SmtpFromAddress,			// Updated/string
			SmtpFromName,				// Updated/string
			SmtpUsername,				// Updated/string
			SmtpPassword,				// Updated/string
			UserDefinedFieldTitleTool01,// Updated/string
			UserDefinedFieldTitleTool02,// Updated/string
			AuthenticationMode,					// Updated/long
			AtcMaintenanceDateLockout,			// Updated/bool
			DeviceBanner,						// Updated/string
			SystemFileUpdateDate,               // No longer used
			DeviceServiceAccess,				// Updated
			CardScannerConfig,          		// Updated/long
			DeviceServiceLockoutEnabled,		// Updated
			DeviceServiceLockoutAttempts,		// Updated
			DeviceServiceLockoutDuration,		// Updated
			DeviceChargerShutdownDelaySeconds,  // Updated
			IssuedToolsPastDueTimeLength,       // Updated
			Language,							// no longer used
			CalibrationWarningTime,				// no longer used
			InspectionWarningtime,				// no longer used
		}

		/// <summary>
		/// The current service parameters are read from the database, and the legacy values are
		/// laid over them. The SMTP, device lockout and authentication groups are then validated,
		/// and any group that fails is set to null. One ServiceParameterServiceUpdater writes the
		/// result.
		/// </summary>
		private void ImportParameters(List<Parameter> legacyParameters, List<UserDomain> legacyUserDomains, LogInfo logInfo)
		{
			ResetImportCount(GUIStrings.Parameters, legacyParameters.Count);

			var sParameters = new ServiceParametersDb(logInfo.DbConnection).GetServiceParameters();

			// The user domain list is replaced entirely by the legacy domains.
			sParameters.AuthenticationParams.UserDomains = legacyUserDomains.Select(lud => lud.Domain).ToArray();

			// The SMTP password is kept apart from SmtpParams because the validator and the
			// updater take it as a separate argument.
			string smtpPassword = null;
			ValidationError warning = default;
			foreach (var legacyParameter in legacyParameters)
			{
				IncrementImportCount();

				// Names that are not in the enum are logged and skipped.
				if (Enum.TryParse(legacyParameter.Name, out AdminDbParameterNames enumParamName))
				{
					switch (enumParamName)
					{
						// Inside this foreach, continue moves on to the next parameter. Since
						// nothing follows the switch, it acts the same as break here.
						case AdminDbParameterNames.SystemFileUpdateDate:
							continue;

                        case AdminDbParameterNames.Language:
                            continue;

                        case AdminDbParameterNames.CalibrationWarningTime:
                            continue;

                        case AdminDbParameterNames.InspectionWarningtime:
						    continue;
						    
						case AdminDbParameterNames.AtcMaintenanceDateLockout:
							// The nullable boolean is assigned as is, so a null legacy value
							// passes through.
							sParameters.MaintenanceDateLockout = legacyParameter.ValueBoolean;
							break;

						case AdminDbParameterNames.AuthenticationMode:
							if (legacyParameter.ValueLong == null)
							{
								continue;
							}
							if (!Enum.IsDefined(typeof(AuthenticationMode), legacyParameter.ValueLong.Value))
							{
								continue;
							}
							sParameters.AuthenticationParams.Mode = (AuthenticationMode)legacyParameter.ValueLong.Value;
							break;

						case AdminDbParameterNames.CardScannerConfig:
							if (legacyParameter.ValueLong != null && Enum.IsDefined(typeof(CardScannerConfig), legacyParameter.ValueLong.Value))
							{
								sParameters.CardScannerConfig = (CardScannerConfig)(legacyParameter.ValueLong.Value);
							}
							else
							{
								Log.Write(Log.Type.ERR, $"CardScannerConfig type {legacyParameter.ValueLong} not valid");
							}
							break;

						case AdminDbParameterNames.DeviceBanner:
							sParameters.DeviceBanner = legacyParameter.ValueText;
							break;

						case AdminDbParameterNames.DeviceChargerShutdownDelaySeconds:
							// An invalid delay is logged and the value read from the database is
							// kept; it is checked again after the loop.
							if (WcfServiceParametersValidator.ValidateDeviceBatteryControlShutdownDelay(legacyParameter.ValueLong, out var err))
							{
								sParameters.DeviceBatteryControlShutdownDelaySeconds = legacyParameter.ValueLong;
							}
							else
							{
								Log.Write(err.LogInfo());
							}
							break;

						case AdminDbParameterNames.DeviceServiceAccess:
							if (!string.IsNullOrEmpty(legacyParameter.ValueText))
							{
								try
								{
									// The legacy value is DES-decrypted and turned into a new salt
									// and hash. If that fails, the error is logged and the current
									// access value is kept.
									sParameters.DeviceServiceParams.Access = DeviceServiceAccessHelper.GetSaltAndHash(Encryption.LegacyDesDecrypt(legacyParameter.ValueText));
								}
								catch (Exception)
								{
									Log.Write("Failed to extract legacy device service access");
									continue;
								}
							}
							break;

						case AdminDbParameterNames.DeviceServiceLockoutAttempts:
							// A missing number leaves the current value; no range check happens
							// until the group is validated after the loop.
							if (legacyParameter.ValueLong == null)
							{
								continue;
							}
							sParameters.DeviceServiceParams.AllowedAttempts = legacyParameter.ValueLong.Value;
							break;

						case AdminDbParameterNames.DeviceServiceLockoutDuration:
							if (legacyParameter.ValueLong == null)
							{
								continue;
							}
							sParameters.DeviceServiceParams.LockoutDuration = legacyParameter.ValueLong.Value;
							break;

						case AdminDbParameterNames.DeviceServiceLockoutEnabled:
							if (legacyParameter.ValueBoolean == null)
							{
								continue;
							}
							sParameters.DeviceServiceParams.Enabled = legacyParameter.ValueBoolean.Value;
							break;

						case AdminDbParameterNames.IssuedToolsPastDueTimeLength:
							if (WcfServiceParametersValidator.ValidateIssuedToolsPastDueTimeLength(legacyParameter.ValueLong, out warning))
							{
								sParameters.IssuedToolsPastDueTimeLength = legacyParameter.ValueLong;
							}
							else
							{
								Log.Write(warning.LogInfo());
							}
							break;

						case AdminDbParameterNames.SmtpFromAddress:
							if (legacyParameter.ValueText == null)
							{
								continue;
							}
							sParameters.SmtpParams.FromAddress = legacyParameter.ValueText;
							break;

						case AdminDbParameterNames.SmtpFromName:
							if (legacyParameter.ValueText == null)
							{
								continue;
							}
							sParameters.SmtpParams.FromName = legacyParameter.ValueText;
							break;

						case AdminDbParameterNames.SmtpHost:
							// The SmtpHost row holds three values: host name as text, port as a
							// number and SSL as a boolean. A missing boolean turns SSL off.
							if (legacyParameter.ValueText != null)
							{
								sParameters.SmtpParams.HostName = legacyParameter.ValueText;
							}
							if (legacyParameter.ValueLong != null)
							{
								sParameters.SmtpParams.HostPort = legacyParameter.ValueLong.Value;
							}
							sParameters.SmtpParams.UseSsl = legacyParameter.ValueBoolean ?? false;
							break;

						case AdminDbParameterNames.SmtpPassword:
							if (string.IsNullOrEmpty(legacyParameter.ValueText))
							{
								continue;
							}
							try
							{
								// The plain password is re-encrypted with KeyManager; this value
								// is what reaches the validator and the updater.
								smtpPassword = KeyManager.EncryptKey(Encryption.LegacyDesDecrypt(legacyParameter.ValueText));
							}
							catch (Exception)
							{
								Log.Write("Failed to extract legacy smtp password");
								continue;
							}
							break;

						case AdminDbParameterNames.SmtpUsername:
							if (legacyParameter.ValueText == null)
							{
								continue;
							}
							sParameters.SmtpParams.UserName = legacyParameter.ValueText;
							break;

						case AdminDbParameterNames.UserDefinedFieldTitleTool01:
							sParameters.UserDefinedFieldTitleTool01 = legacyParameter.ValueText;
							break;
						case AdminDbParameterNames.UserDefinedFieldTitleTool02:
							sParameters.UserDefinedFieldTitleTool02 = legacyParameter.ValueText;
							break;

						default:
							Log.Write(Log.Type.INFO, $"No handler for legacy parameter {enumParamName}");
							break;
					}
				}
				else
				{
					Log.Write(Log.Type.INFO, $"Could not parse {legacyParameter.Name} as legacy enum");
				}
			}

			//Since legacy database is a horrizontal string with whatever values were needed for the piece of data, tons of fields requires two queries (string and a number)
			//to get all the relivant info. I could not easily query for a column value such that if the one(string) exists but the other (bool) didn't, to filter it out.
			//To protect the db server from failing on constraint checks, do this fix for address w/o ssl.
			if (sParameters.SmtpParams.UseSsl == false)
			{
				sParameters.SmtpParams.UserName = null;
				smtpPassword = null;
			}

			// Failed SMTP settings are logged and nulled, so the updater does not write that
			// group.
			var sErrors = SmtpParametersValidator.Validate(sParameters.SmtpParams, smtpPassword, logInfo.DbConnection, true);
			if (sErrors.Count > 0)
			{
				foreach (ValidationError verr in sErrors)
				{
					Log.Write(verr.LogInfo());
				}
				sParameters.SmtpParams = null;
			}

			sErrors = DeviceServiceLockoutParametersValidator.Validate(sParameters.DeviceServiceParams, logInfo.DbConnection, true);
			if (sErrors.Count > 0)
			{
				foreach (ValidationError verr in sErrors)
				{
					Log.Write(verr.LogInfo());
				}
				sParameters.DeviceServiceParams = null;
			}

			//Force the auth mode to bypass the userDomain check, because legacy updater doesn't have the newer 'domains' setup.
			//Legacy users migrated will be considered as having the local userDomain for the the updater . The common AuthenticationParamsValidator
			//will be enough to validate the value, but we apply the additional check to make sure that these updates will work.
			sParameters.AuthenticationParams.BypassLoginCheck = true;
			// Both the shared and the service-side authentication validators run, and all their
			// errors are combined.
			sErrors = AuthenticationParametersValidator.Validate(sParameters.AuthenticationParams, logInfo.DbConnection).Concat(AuthenticationParamsServiceValidator.ServiceValidate(sParameters.AuthenticationParams, logInfo.DbConnection)).ToList();
			if (sErrors.Count > 0)
			{
				foreach (ValidationError verr in sErrors)
				{
					Log.Write(verr.LogInfo());
				}
				sParameters.AuthenticationParams = null; // so we don't mess up what's currently in there
			}

			// Checked again because the database's existing value may also be invalid. The minimum
			// is used in place of a value the updater would reject.
			if (!WcfServiceParametersValidator.ValidateDeviceBatteryControlShutdownDelay(sParameters.DeviceBatteryControlShutdownDelaySeconds, out var verr2))
			{
				Log.Write(verr2.LogInfo());
				sParameters.DeviceBatteryControlShutdownDelaySeconds = WcfServiceParametersValidator.MIN_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS; // set with default instead of waiting for a failed update to clobber
			}

			var updater = new ServiceParameterServiceUpdater(sParameters, smtpPassword);
			ExecuteServiceUpdater(updater, logInfo);
		}

		/// <summary>
		/// Flags are checked in a fixed order: Alert, then GableOnly, then Warning, then Normal.
		/// Example: GenerateAlert and IssuedWarning both set gives Alert.
		/// </summary>
		private StatusTypeBehaviors TranslateLegacyStatusTypeToBehavior(StatusType legacy)
		{
			if (legacy.GenerateAlert)
			{
				return StatusTypeBehaviors.Alert;
			}
			if (legacy.HideIssuedToolState)
			{
				return StatusTypeBehaviors.GableOnly;
			}
			if (legacy.IssuedWarning || legacy.ReturnWarning)
			{
				return StatusTypeBehaviors.Warning;
			}
			return StatusTypeBehaviors.Normal;
		}

		/// <summary>
		/// Returns false after logging when validation finds errors, writing nothing. Otherwise it
		/// applies the update and returns true. Exceptions from ManageUpdate are not caught here,
		/// so they abandon the whole transaction.
		/// </summary>
		private bool ExecuteServiceUpdater(AbstractServiceUpdater updater, LogInfo logInfo)
		{
			var errors = updater.Validate(logInfo);
			if (errors.Count > 0)
			{
				Log.Write(new ToolControlValidationException(ConditionLocations.LegacyDatabaseImporter_ServiceUpdate, errors));
				return false;
			}

			updater.ManageUpdate(logInfo, mManager.EventManager);
			return true;
		}

		/// <summary>
		/// Copies legacy employee photos into the new file store. The total counts every file in
		/// the folder, but progress increments only on a successful copy, so the shown count can
		/// stop short of it.
		/// </summary>
		private void ImportEmployeeImages(string sourceDirectory, LogInfo logInfo)
		{
			var dir = new DirectoryInfo(sourceDirectory);
			var files = dir.GetFiles();
			var succeededImportCount = 0;
			ResetImportCount(GUIStrings.EmployeeImage, files.Length);

			var imageDb = new EmployeeDb(logInfo.DbConnection, true);
			// Only files whose names end in jpg, in any case, are considered.
			foreach (var f in files.Where(f => f.Name.EndsWith("jpg", StringComparison.OrdinalIgnoreCase)).Select(f => f.FullName))
			{
				// The file name without extension must be a legacy employee id that was imported;
				// for example, 1234.jpg matches legacy id 1234.
				if (int.TryParse(Path.GetFileNameWithoutExtension(f), out var legacyEmployeeId) && mLegacyEmployeeMapping.TryGetValue(legacyEmployeeId, out var modernEmployeeId))
				{
					var employee = imageDb.GetById(modernEmployeeId);
					if (employee != null)
					{
						// Employees without an ImageUpdated stamp are skipped. That stamp is null
						// whenever ImportEmployeeImages was off during the employee import.
						if (employee.ImageUpdated != null)
						{
							var transferRequest = new WcfFileTransferRequest
							{
								Type = FileTypes.EmployeeImageJpg,
								TypeIndex = modernEmployeeId,
								TimeStampTicks = employee.ImageUpdated.Value.Ticks,
							};
							// The target path is built from the file type, the new employee id and
							// the ImageUpdated ticks. Its directory is created if needed, and any
							// existing file is overwritten.
							var locator = new FileTypesLocator(transferRequest, null, false);
							locator.CreateDirectoryIfDoesNotExist();
							File.Copy(f, locator.FullPath, true);
							IncrementImportCount();
							succeededImportCount++;
						}
					}
				}
			}
			SummaryImportCount(succeededImportCount);
		}
		#endregion
		#endregion

		/// <summary>
		/// Options chosen in the selection dialog; every option defaults to true. Property setters
		/// raise change notifications for binding, and LogInfo writes all five values on one line.
		/// </summary>
		public class ImportOptions : NotifyPropertyChangedBase, ILoggable
		{
			public bool ImportZones
			{
				get => mImportZones;
				set
				{
					mImportZones = value;
					OnPropertyChanged(nameof(ImportZones));
				}
			}
			public bool SplitGroupsByProfiles
			{
				get => mSplitGroupsByProfiles;
				set
				{
					mSplitGroupsByProfiles = value;
					OnPropertyChanged(nameof(SplitGroupsByProfiles));
				}
			}
			public bool CombineIdenticalTemplates
			{
				get => mCombineIdenticalTemplates;
				set
				{
					mCombineIdenticalTemplates = value;
					OnPropertyChanged(nameof(CombineIdenticalTemplates));
				}
			}
			public bool ImportStatusTypes
			{
				get => mImportStatusTypes;
				set
				{
					mImportStatusTypes = value;
					OnPropertyChanged(nameof(ImportStatusTypes));
				}
			}
			public bool ImportEmployeeImages
			{
				get => mImportEmployeeImages;
				set
				{
					mImportEmployeeImages = value;
					OnPropertyChanged(nameof(ImportEmployeeImages));
				}
			}

			private bool mImportZones = true;
			private bool mSplitGroupsByProfiles = true;
			private bool mCombineIdenticalTemplates = true;
			private bool mImportStatusTypes = true;
			private bool mImportEmployeeImages = true;

			public string LogInfo()
			{
				var outputSb = new StringBuilder();
				outputSb.Append($"{nameof(ImportZones)}: {ImportZones}; ");
				outputSb.Append($"{nameof(SplitGroupsByProfiles)}: {SplitGroupsByProfiles}; ");
				outputSb.Append($"{nameof(CombineIdenticalTemplates)}: {CombineIdenticalTemplates}; ");
				outputSb.Append($"{nameof(ImportStatusTypes)}: {ImportStatusTypes}; ");
				outputSb.Append($"{nameof(ImportEmployeeImages)}: {ImportEmployeeImages}; ");
				return outputSb.ToString();
			}
		}

		/// <summary>
		/// Pairs a new id with the legacy WorkOrderEntryEnabled flag, so junction building can read
		/// both from one lookup.
		/// </summary>
		private class IdWithOption
		{
			public int ModernId { get; }
			public bool Option { get; }
			public IdWithOption(int modernId, bool option)
			{
				ModernId = modernId;
				Option = option;
			}
		}	
	}
}
