/*
 * Validates an audit type update by cleaning its string properties and then requiring a nested
 * audit type, whose own Validate extension does the field and database checks. A missing audit
 * type gives one MissingRequiredField error with id -1, because there is no object to take an id
 * from.
 */
using Common;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfAuditTypeUpdateValidator
    {
        public static List<ValidationError> Validate(this WcfAuditTypeUpdate auditTypeUpdate, DbConnection dbConnection, bool isServiceDb)
        {
            auditTypeUpdate.CleanUpStringProperties();

            var errors = new List<ValidationError>();
            if (auditTypeUpdate.AuditType == null)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.MissingRequiredField, FieldTypes.None, string.Empty, nameof(auditTypeUpdate.AuditType)));
            }
            else
            {
                errors.AddRange(auditTypeUpdate.AuditType.Validate(dbConnection, isServiceDb));
            }

            return errors;
        }
    }
}
