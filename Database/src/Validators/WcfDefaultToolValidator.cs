/*
 * Checks a default tool's part number and description, each required and at most 255 characters. A
 * field gets Missing or TooLong, never both, and each error carries the item's Id and the value as
 * given.
 */
using Common;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
	public static class WcfDefaultToolValidator
	{
		public const int TOOL_PART_NUMBER_MAX_LENGTH = 255;
		public const int TOOL_DESCRIPTION_MAX_LENGTH = 255;

		public static List<ValidationError> Validate(this WcfDefaultTool update, DbConnection dbConnection, bool isServiceDb)
		{
			update.CleanUpStringProperties();

			var eList = new List<ValidationError>();
			
			// IsNullOrWhiteSpace treats a value of only spaces the same as a missing one.
			if (string.IsNullOrWhiteSpace(update.PartNumber))
			{
				eList.Add(new ValidationError(update.Id, ValidationErrorTypes.Missing, FieldTypes.PartNumber, update.PartNumber));
			}
			else
			{
				if (update.PartNumber.Length > TOOL_PART_NUMBER_MAX_LENGTH)
				{
					eList.Add(new ValidationError(update.Id, ValidationErrorTypes.TooLong, FieldTypes.PartNumber, update.PartNumber));
				}
			}

			if (string.IsNullOrWhiteSpace(update.Description))
			{
				eList.Add(new ValidationError(update.Id, ValidationErrorTypes.Missing, FieldTypes.ToolDescription, update.Description));
			}
			else
			{
				if (update.Description.Length > TOOL_DESCRIPTION_MAX_LENGTH)
				{
					eList.Add(new ValidationError(update.Id, ValidationErrorTypes.TooLong, FieldTypes.ToolDescription, update.Description));
				}
			}
			
			return eList;
		}
	}
}
