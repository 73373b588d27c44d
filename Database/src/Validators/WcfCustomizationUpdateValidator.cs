/*
 * Checks a customization update before it is stored. A null Customization ends the check at once
 * with a single error, since every later check reads from it. Otherwise the name, serialized data
 * and target fields are checked, and against the service database only, the stored record is
 * loaded so the customization type cannot change. Errors after the null check carry the
 * customization's ID.
 */
using Common;
using Database.Getters;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
	public static class WcfCustomizationUpdateValidator
	{
		public const int CUSTOMIZATION_NAME_MAX_LENGTH = 255;

		public static List<ValidationError> Validate(this WcfCustomizationUpdate update, DbConnection dbConnection, bool isServiceDb)
		{
			update.CleanUpStringProperties();

			var eList = new List<ValidationError>();

			if (update.Customization == null)
			{
				eList.Add(new ValidationError(-1, ValidationErrorTypes.Missing, FieldTypes.General, string.Empty, nameof(WcfCustomization)));
				return eList;
			}

			if (string.IsNullOrWhiteSpace(update.Customization.Name))
			{
				eList.Add(new ValidationError(update.Customization.ID, ValidationErrorTypes.Missing, FieldTypes.CustomizationName, string.Empty));
			}
			else
			{
				// Length is checked only for a non-blank name, so a name gets at most one error,
				// Missing or TooLong, with a limit of 255.
				if (update.Customization.Name.Length > CUSTOMIZATION_NAME_MAX_LENGTH)
				{
					eList.Add(new ValidationError(update.Customization.ID, ValidationErrorTypes.TooLong, FieldTypes.CustomizationName, update.Customization.Name));
				}
			}

			if (string.IsNullOrWhiteSpace(update.Customization.SerializedData))
			{
				eList.Add(new ValidationError(update.Customization.ID, ValidationErrorTypes.Missing, FieldTypes.General, string.Empty, nameof(update.Customization.SerializedData)));
			}

			if (update.EmployeeId.HasValue && update.LocationId.HasValue) // Must have one or the other but not both!
			{
				eList.Add(new ValidationError(update.Customization.ID, ValidationErrorTypes.ConstraintViolation, FieldTypes.General, GUIStrings.Invalid, "multiple default targets"));
			}

			// EmployeeIds and LocationIds are rejected whenever they are non-null, even if the
			// lists are empty.
			if (update.EmployeeIds != null)
			{
				eList.Add(new ValidationError(update.Customization.ID, ValidationErrorTypes.ConstraintViolation, FieldTypes.General, GUIStrings.Invalid, "device only field (employeeIds)"));
			}

			if (update.LocationIds != null)
			{
				eList.Add(new ValidationError(update.Customization.ID, ValidationErrorTypes.ConstraintViolation, FieldTypes.General, GUIStrings.Invalid, "device only field (locationIds)"));
			}

			// Don't allow changing the customization type on an existing customization
			if (isServiceDb)
			{
				// When GetByPrimaryKey returns nothing, the type comparison below is skipped.
				WcfCustomization existingCustomization = new WcfCustomizationGetter(dbConnection).GetByPrimaryKey(update.Customization.ID);
				
				if (existingCustomization != null)
				{
					if (existingCustomization.CustomizationType != update.Customization.CustomizationType)
					{
						eList.Add(new ValidationError(update.Customization.ID, ValidationErrorTypes.ConstraintViolation, FieldTypes.General, GUIStrings.ChangeProhibited, "CustomizationType"));
					}
				}
			}

			return eList;
		}
	}
}
