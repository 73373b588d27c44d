/*
 * Checks that master tool data points at the master tool it is sent with; a null masterToolId
 * skips the check.
 */
using System.Collections.Generic;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
	public static class WcfMasterToolDataValidator
	{
		#region Validate

		public static List<ValidationError> Validate(this WcfMasterToolData item, int? masterToolId)
		{
			var errors = new List<ValidationError>();

			if (masterToolId != null && item.MasterToolId != masterToolId)
			{
				errors.Add(new ValidationError(masterToolId.Value, ValidationErrorTypes.InvalidValue, FieldTypes.ParentId, item.MasterToolId.ToString(), "WcfMasterToolData.MasterToolId != WcfMasterTool.Id"));
			}

			return errors;
		}

		#endregion Validate
	}
}
