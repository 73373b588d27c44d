/*
 * Gathers a location's active child locations into a payload for the service, and later applies
 * the ids the service sends back by renumbering local locations. GetSubLocationSyncInfo returns
 * null rather than an empty list when nothing is left to send. RemapSubLocations walks the
 * returned entries in order and may rewrite the LocalLocationId of later entries when it has to
 * move a location out of the way.
 */
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Wcf;
using Database.Getters;
using Database.Update;

namespace GuiShared.ServiceInterface
{
	public class DeviceSubLocationSyncer
	{
		public WcfDeviceSubLocationSyncInfo GetSubLocationSyncInfo(DbConnection dbConnection, int locationId)
		{
			var locationGetter = new WcfLocationGetter(dbConnection);

			var locationTreeDb = new LocationTreeDb(dbConnection);
			var toSyncIdList = locationTreeDb.GetListOfChildrenIds(locationId);

			if (toSyncIdList.Count == 0)
				return null;

			var locationsList = new List<WcfDeviceLocationSyncInfo>();
			foreach (var childId in toSyncIdList)
			{
				var location = locationGetter.GetByPrimaryKey(childId);
				// Deactivated children are skipped, so a location whose children are all
				// deactivated also yields null at the end.
				if (location.Deactivated)
					continue; // not part of the active tree

				var parent = locationGetter.GetByChildLocationId(childId); //getting my parent from the node above me
				var parentId = parent.Id;

				var locationSyncInfo = new WcfDeviceLocationSyncInfo
				{
					LocalLocationId = childId,
					LocalParentId = parentId,
					LocationUpdate = new WcfLocationUpdate
					{
						Location = locationGetter.GetByPrimaryKey(childId),
						ParentId = parentId
					}
				};
				locationsList.Add(locationSyncInfo);
			}

			var wcfDeviceSubLocationSyncInfo = new WcfDeviceSubLocationSyncInfo
			{
				LocationId = locationId,
				SubLocations = locationsList
			};

			if (wcfDeviceSubLocationSyncInfo.SubLocations.Count == 0)
				return null;

			return wcfDeviceSubLocationSyncInfo;
		}

		public void RemapSubLocations(DbConnection dbConnection, List<WcfDeviceLocationSyncInfo> remaps)
		{
			var locationDb = new LocationDb(dbConnection, false);
			var locationGetter = new WcfLocationGetter(dbConnection);
			var deviceInitializer = new DevicePreServiceJoinPrepper();
			foreach (var remap in remaps)
			{
				int originalLocalLocationId = remap.LocalLocationId,
					newLocationId = remap.LocationUpdate.Location.Id;

				// Entries whose id the service kept need no change, so they are skipped.
				if (originalLocalLocationId == newLocationId) // no remapping needed
					continue;

				// When the target id is already taken, that location is first moved to a fresh id.
				// For example, remapping local 5 to 9 while 9 exists moves 9 to the next free id
				// T, points any pending entry for local 9 at T, and then moves 5 to 9.
				if (locationGetter.GetByPrimaryKey(newLocationId) != null) // if a location with this id already exists (doubt it but possible?) need to move that one
				{
					int tempLocationId = locationDb.GetNextAvailableId();
					deviceInitializer.LocationRemap(dbConnection, newLocationId, tempLocationId);
					// Without this update, a later entry for the moved location would remap from
					// an id that no longer holds it.
					var locationsToUpdate = remaps.FirstOrDefault(r => r.LocalLocationId == newLocationId);
					if (locationsToUpdate != null)
					{
						locationsToUpdate.LocalLocationId = tempLocationId;
					}
				}
				deviceInitializer.LocationRemap(dbConnection, originalLocalLocationId, newLocationId);
			}
		}
	}
}
