/*
 * Validates a master tool against its stored version and the database, and collects every error.
 * Deactivation is refused while tool instances of it exist. The issue behavior is fixed once
 * stored, and a new tool may not start as ShortageBased. Part number, description, default
 * tolerance, tag and user defined fields are then each checked by their own method or validator.
 */
using ToolControlSystem.Wcf;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using Database.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace Database.Validators
{
	public static class WcfMasterToolValidator
	{
		//Check for null values. check for valid string length
		public static List<ValidationError> Validate(this WcfMasterTool item, WcfMasterTool previous, DbConnection dbConnection, int[] userDefinedFieldIndeces, ToolControlSystem.Interfaces.IUserDefinedFieldCacheProvider udfCache)
		{
			item.CleanUpStringProperties();
			List<ValidationError> errors = new List<ValidationError>();
			if (item.Deactivated) {
				errors.AddRange(ValidateDeactivatingTool(item, dbConnection));
			}
            // With no stored tool, ShortageBased is refused; with a stored one, the next check
            // refuses any change from the stored value.
            if (item.IssueBehavior == IssueBehavior.ShortageBased && previous == null)
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.CanNotChange, FieldTypes.IssueBehavior, item.IssueBehavior.ToString(), string.Format("{0} != {1}", nameof(item.IssueBehavior), IssueBehavior.ShortageBased)));
            if (previous != null && previous.IssueBehavior != item.IssueBehavior)
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.CanNotChange, FieldTypes.IssueBehavior, item.IssueBehavior.ToString(), $"{GUIStrings.Previous}: {previous.IssueBehavior}"));
            if (!ValidatePartNumber(item.Id, item.PartNumber, previous, out ValidationError error))
				errors.Add(error);
			if (!ValidateDescription(item.Id, item.Description, out error))
				errors.Add(error);
			// The default tolerance shares the pocket range, so values from -10 to 10 pass.
			if (!WcfPocketValidator.ValidateTolerance(item.DefaultTolerance, item.Id, out error))
				errors.Add(error);
			if (!ValidateTag(item.Tag, item.Id, dbConnection, out error))
				errors.Add(error);
			// User defined fields are checked only when sent; a null list adds no error.
			if (item.UserDefinedFields != null) {
				errors.AddRange(UserDefinedFieldInstanceValidator.Validate(item.UserDefinedFields, userDefinedFieldIndeces, item.Id, udfCache, dbConnection, UserDefinedFieldTargets.MasterTool));
			}
			return errors;
		}
		public static List<ValidationError> ValidateDeactivatingTool(WcfMasterTool item, DbConnection dbConnection)
		{
			List<ValidationError> errors = new List<ValidationError>();
			// Any stops at the first instance it finds, so a single instance is enough to block
			// deactivation.
			IEnumerable<WcfTool> toolGetter = new WcfToolGetter(dbConnection).FilterByMasterToolId(item.Id);
			if (toolGetter.Any()) {
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.ObjectInUse, FieldTypes.Instances, GUIStrings.Instances, GUIStrings.ToolInstances + ": " + GUIStrings.MustBeEmpty));
			}
			return errors;
		}

		//Check for null values. check for valid string length
		public static bool ValidatePartNumber(int id, string partNumber, WcfMasterTool previous, out ValidationError error)
		{
			error = null;
            // The stored-behavior check runs first, so for a ShortageBased tool a part number
            // changed to blank is reported as CanNotChange, not Null. At most one error comes
            // back.
            if (previous != null && previous.IssueBehavior == IssueBehavior.ShortageBased && previous.PartNumber != partNumber)
            {
                error = new ValidationError(id, ValidationErrorTypes.CanNotChange, FieldTypes.MasterToolPartNumber, partNumber, $"{nameof(previous.IssueBehavior)}: {IssueBehavior.ShortageBased}");
                return false;
            } else if (string.IsNullOrWhiteSpace(partNumber))
            {
                error = new ValidationError(id, ValidationErrorTypes.Null, FieldTypes.MasterToolPartNumber, partNumber, null);
                return false;
            }
            else if (partNumber.Length > 255)
            {
                error = new ValidationError(id, ValidationErrorTypes.StringTooLong, FieldTypes.MasterToolPartNumber, partNumber, $"{partNumber} (ACTUAL LENGTH) > {255} (MAX LENGTH)");
				return false;
			}
			return true;
		}
		//Check for null values. Check for valid string length  
		public static bool ValidateDescription(int id, string description, out ValidationError error)
		{
			error = null;
			// Whitespace-only counts as missing, so a description of spaces gets a Null error.
			if (string.IsNullOrWhiteSpace(description)) {
				error = new ValidationError(id, ValidationErrorTypes.Null, FieldTypes.Description, description, null);
				return false;
			}
			else if (description.Length > 255) {
				error = new ValidationError(id, ValidationErrorTypes.StringTooLong, FieldTypes.Description, description, $"{description} (ACTUAL LENGTH) > {255} (MAX LENGTH)");
				return false;
			}
			return true;
		}
		public static bool ValidateTag(string newTag, int masterToolId, DbConnection dbConnection, out ValidationError error) 
		{
			// The lambda returns true for an existing tag held by a different master tool and
			// false for one on this tool; TagValidator decides the outcome from that.
			return TagValidator.ValidateTag(newTag, masterToolId, dbConnection, (WcfTag existingTag) => existingTag.MasterToolID != masterToolId, out error);
        }
	}
}
