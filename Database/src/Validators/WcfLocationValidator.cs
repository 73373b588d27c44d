/*
 * Checks one location against its stored version and the database, adding an error for each broken
 * rule. It also edits the item: string properties are cleaned and a blank CustomerId becomes null.
 */
using System.Collections.Generic;
using System.Data.Common;

using Common;

using Database.Getters;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
	public static class WcfLocationValidator
	{
		public const int LOCATION_NAME_MAX_LENGTH = 255;
		public const int LOCATION_CUSTOMERID_MAX_LENGTH = 255;
		public const int LOCATION_NOTES_MAX_LENGTH = 255;

		#region Validate

		public static List<ValidationError> Validate(this WcfLocation item, WcfLocation oldItem, DbConnection dbConnection)
		{
			item.CleanUpStringProperties();

			var errors = new List<ValidationError>();

			if (item.Deactivated)
			{
				// Only deactivation is checked against protected locations; other edits to them
				// pass this rule.
				if (item.IsProtectedLocation())
				{
					errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Incompatible, FieldTypes.Completely, string.Empty, "Cannot deactivate protected location."));
				}
			}
			else
			{
				// When the location stays active, its parent is looked up and must not be
				// deactivated.
				var parent = new WcfLocationGetter(dbConnection).GetByChildLocationId(item.Id);

				if (parent?.Deactivated == true)
				{
					errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Incompatible, FieldTypes.Completely, string.Empty, "Cannot change child of deactivated location."));
				}
			}

			// With no stored version there is nothing to compare, so a new location may take any
			// type.
			if (oldItem != null && item.LocationType != oldItem.LocationType)
			{
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Incompatible, FieldTypes.LocationType, string.Empty, $"Cannot change the location type of a location: from {oldItem.LocationType} to {item.LocationType}"));
			}

			if (string.IsNullOrWhiteSpace(item.Name))
			{
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.RequiredFieldMissing, FieldTypes.Name, item.Name));
			}
			else
			{
				if (item.Name.Length > LOCATION_NAME_MAX_LENGTH)
				{
					errors.Add(new ValidationError(item.Id, ValidationErrorTypes.MaxValueExceeded, FieldTypes.Name, item.Name, $"{GUIStrings.Max} = {LOCATION_NAME_MAX_LENGTH}"));
				}
			}

			if (item.CustomerId != null)
			{
				if (string.IsNullOrWhiteSpace(item.CustomerId))
				{
					item.CustomerId = null;
				}
				else
				{
					if (item.CustomerId.Length > LOCATION_CUSTOMERID_MAX_LENGTH)
					{
						errors.Add(new ValidationError(item.Id, ValidationErrorTypes.MaxValueExceeded, FieldTypes.CustomerId, item.CustomerId, $"{GUIStrings.Max} = {LOCATION_CUSTOMERID_MAX_LENGTH}"));
					}

					// The customer id must be unique; a match on this same location is its own
					// stored value and passes.
					var customerLocation = new WcfLocationGetter(dbConnection).GetByCustomerId(item.CustomerId);

					if (customerLocation != null && customerLocation.Id != item.Id)
					{
						errors.Add(new ValidationError(item.Id, FieldTypes.CustomerId, customerLocation.Id, item.CustomerId));
					}
				}
			}

			// The lambda is true for stored tags held by another location, so this location's own
			// tag is told apart from other locations' tags.
			if (!ValidateTag(item.Tag, item.Id, dbConnection, out ValidationError tagError))
			{
				errors.Add(tagError);
			}

			// A null Notes makes the lifted comparison false, so no error is added.
			if (item.Notes?.Length > LOCATION_NOTES_MAX_LENGTH)
			{
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.MaxValueExceeded, FieldTypes.Completely, item.Notes, $"{GUIStrings.Notes}: {GUIStrings.Max} = {LOCATION_NOTES_MAX_LENGTH}"));
			}

			return errors;
		}

		public static bool ValidateTag(string tag, int locationId, DbConnection dbConnection, out ValidationError error)
		{
			return TagValidator.ValidateTag(tag, locationId, dbConnection, existingTag => existingTag.LocationId != locationId, out error);
		}

		#endregion Validate
	}
}
