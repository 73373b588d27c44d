/*
 * Validates a location update by gathering every rule failure into one list instead of stopping at
 * the first. It looks up the stored location with its parent link, and the rest of the checks use
 * that lookup to tell a new location from an existing one. The location itself and any
 * configuration are passed to their own validators. Deactivation rules depend on whether the
 * location is a device and whether this update is part of a device deactivation. Favorites, tool
 * quantity monitors and a changed parent are checked last, and the list is returned without being
 * saved.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

using Common;

using Database.DataObjects;
using Database.Getters;
using Database.Update;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
	public static class WcfLocationUpdateValidator
	{
		#region Validate

		public static List<ValidationError> Validate(this WcfLocationUpdate update, DbConnection dbConnection, bool isSubUpdateOfDeviceDeactivation = false)
		{
			update.CleanUpStringProperties();

			// oldItem is null both when no Location is given and when its Id is not stored yet, so
			// the checks below treat either case as a new location.
			var oldItem = update.Location == null ? null : new LocationWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(update.Location.Id);

			var errors = new List<ValidationError>();

			// A missing Location is reported, but the later checks that use update.Location are
			// guarded by the null-conditional or by a null check.
			if (update.Location == null)
			{
				errors.Add(new ValidationError(-1, ValidationErrorTypes.RequiredFieldMissing, FieldTypes.Completely, string.Empty, "Location"));
			}
			else
			{
				errors.AddRange(update.Location.Validate(oldItem?.Location, dbConnection));
			}

			if (update.Configuration != null)
			{
				errors.AddRange(update.Configuration.Validate(dbConnection));
			}

			// A missing Location counts as not deactivated, so these rules are skipped for it.
			if (update.Location?.Deactivated ?? false)
			{
				if (update.Location.LocationType.IsDevice())
				{
					// Inside a device deactivation, a device found here sits inside the device
					// being deactivated and is rejected; a device deactivated on its own passes.
					if (isSubUpdateOfDeviceDeactivation)
					{
						errors.Add(new ValidationError(-1, ValidationErrorTypes.Incompatible, FieldTypes.Completely, $"{update.Location.Name} ({update.Location.Id})", "Cannot deactivate device inside of another device ... move sub-device to org location first"));
					}
				}
				else if (!isSubUpdateOfDeviceDeactivation)
				{
					// The flag to deactivate a device's tools only makes sense for devices, so a
					// non-device that sets it is rejected before the tool home check.
					if (update.DeactivateToolsOfDeactivatedDevice)
					{
						errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidValue, FieldTypes.Completely, string.Empty, "Cannot deactivate tools of device on non-device"));
					}
					else if (update.Location.LocationType.IsValidToolHome())
					{
						// The true argument makes the count include deactivated tools, so a
						// location that is home only to deactivated tools still cannot be
						// deactivated.
						var haveHomeLocation = new WcfToolGetter(dbConnection).FilterByHomeLocationId(update.Location.Id, true);

						if (haveHomeLocation.Count > 0)
						{
							errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidValue, FieldTypes.Completely, $"{GUIStrings.Tools}: {haveHomeLocation.Count}", "Cannot deactivate location that is the home for any tools (including deactivated)"));
						}
					}
				}
			}

			if (update.ToolQuantityMonitors != null)
			{
				errors.AddRange(WcfToolQuantityMonitorValidator.Validate(update.ToolQuantityMonitors));
			}

			if (update.LocationFavoriteIds != null)
			{
				if (oldItem == null)
				{
					errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidValue, FieldTypes.Favorites, GUIStrings.Favorites ?? "", "Cannot add favorites to a new location"));
				}
				else
				{
					// Known ids are the child side of every parent-child link plus the root, which
					// has no parent link and would otherwise be missing.
					var allLocationIds = new LocationTreeDb(dbConnection).GetParentChildList().Select(link => link.Id2).Concat(new List<int> { EventLog.ROOT_LOCATION_ID }).ToList();
					// Except works as a set difference, so an unknown id listed twice gives only
					// one NotFound error.
					errors.AddRange(update.LocationFavoriteIds.Except(allLocationIds).Select(id => new ValidationError(update.Location.Id, ValidationErrorTypes.NotFound, FieldTypes.Favorites, id.ToString(), "Favorite Location does not exist")));
				}
			}

			// The parent is only looked up when it is given and differs from the stored one; for a
			// new location any given parent differs, because oldItem is null.
			if (update.ParentId != null && oldItem?.ParentId != update.ParentId)
			{
				var parent = new WcfLocationGetter(dbConnection).GetByPrimaryKey(update.ParentId.Value);

				if (parent == null)
				{
					errors.Add(new ValidationError(oldItem?.Location.Id ?? -1, ValidationErrorTypes.NotFound, FieldTypes.Location, update.ParentId.Value.ToString(), $"Parent Location ID {update.ParentId.Value} was not found."));
				}
				else
				{
					if (parent.Deactivated)
					{
						errors.Add(new ValidationError(oldItem?.Location.Id ?? -1, ValidationErrorTypes.InvalidValue, FieldTypes.Location, update.ParentId.Value.ToString(), $"Parent Location ID {update.ParentId.Value} is not active."));
					}

					// Dereferences update.Location, so it is only checked when a Location was given;
					// a missing Location is already reported above.
					if (update.Location != null && !update.Location.LocationType.IsParentTypeValid(parent.LocationType))
					{
						errors.Add(new ValidationError(oldItem?.Location.Id ?? -1, ValidationErrorTypes.InvalidValue, FieldTypes.Location, string.Empty, $"Cannot set location of type {update.Location.LocationType} as a child of type {parent.LocationType}."));
					}
				}
			}

			return errors;
		}

		#endregion Validate
	}
}
