/*
 * Validates an audit type before it is saved: the name must be present, at most 255 characters and
 * unique, CustomText must be present and valid, and a tool type needs a confirmation type. Every
 * check runs and adds its error to one list, so the caller sees all failures together.
 */
using Common;
using System.Collections.Generic;
using System.Data.Common;
using Database.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfAuditTypeValidator
    {
        public const int AUDIT_TYPE_MAX_NAME_LENGTH = 255;

		public static List<ValidationError> Validate(this WcfAuditType item, DbConnection dbConnection, bool isServiceDb)
		{
			var errors = new List<ValidationError>();
			// Strings are cleaned before the checks, so the emptiness and length tests see the
			// cleaned values.
			item.CleanUpStringProperties();

			if (string.IsNullOrWhiteSpace(item.Name))
            {
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.MissingRequiredField, FieldTypes.Name, item.Name));
			} else
            {
				if (item.Name.Length > AUDIT_TYPE_MAX_NAME_LENGTH)
				{
					errors.Add(new ValidationError(item.Id, ValidationErrorTypes.StringTooLong, FieldTypes.Name, item.Name));
				}
				// The database lookup by name finds a clash with any other saved audit type. A
				// match with the same Id is the item itself being re-saved, so it is allowed.
				var otherAuditTypeWithThatName = new WcfAuditTypeGetter(dbConnection).GetByName(item.Name);
				if (otherAuditTypeWithThatName != null && otherAuditTypeWithThatName.Id != item.Id)
					errors.Add(new ValidationError(item.Id, FieldTypes.Name, otherAuditTypeWithThatName.Id, item.Name));
			}


			if (item.CustomText == null)
			{
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.MissingRequiredField, FieldTypes.CustomText, string.Empty));
			}
			else
			{
				// CustomText is held to the same 255-character limit as the name.
				errors.AddRange(item.CustomText.Validate(FieldTypes.CustomText, item.Id, AUDIT_TYPE_MAX_NAME_LENGTH));
			}

			// A tool type other than None is valid only when a confirmation type other than None
			// is given alongside it.
			if (item.ToolType != AuditToolTypes.None && item.ConfirmationType == AuditConfirmationTypes.None)
			{
				errors.Add(new ValidationError(item.Id, ValidationErrorTypes.InvalidFormat, FieldTypes.None, string.Empty, "Must specify confirmation type with non-none tool type"));
			}

            return errors;
        }
	}
}
