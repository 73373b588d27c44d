/*
 * Validates a maintenance type against its stored row, found by Id. Stored types may not change
 * their text; deleting an unknown Id gives NotFound, and the text is always required and limited
 * to 255.
 */
using System.Collections.Generic;
using System.Data.Common;

using Common;

using Database.Getters;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
	public static class WcfMaintenanceTypeValidator
	{
		#region Validate

		public static List<ValidationError> Validate(this WcfMaintenanceType item, DbConnection dbConnection, bool isServiceDb)
		{
			item.CleanUpStringProperties();

			var errors = new List<ValidationError>();

			var oldItem = new WcfMaintenanceTypeGetter(dbConnection).GetByPrimaryKey(item.Id);

			if (oldItem != null)
			{
				// The text of a stored type is fixed: any change gives Incompatible. A null text
				// skips this check and is reported as missing below.
				if (item.CustomText != null && !item.CustomText.TextEqual(oldItem.CustomText))
				{
					errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Incompatible, FieldTypes.Name, item.Id.ToString()));
				}
			}
			else
			{
				if (item.Delete)
				{
					errors.Add(new ValidationError(item.Id, ValidationErrorTypes.NotFound, FieldTypes.Completely, item.Id.ToString()));
				}
			}

			if (item.CustomText == null)
			{
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.RequiredFieldMissing, FieldTypes.Name, string.Empty));
			}
			else
			{
				errors.AddRange(item.CustomText.Validate(FieldTypes.Name, item.Id, 255));
			}

			return errors;
		}

		#endregion Validate
	}
}
