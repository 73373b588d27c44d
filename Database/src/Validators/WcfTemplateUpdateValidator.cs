/*
 * Checks a WcfTemplateUpdate against the location template store and returns its errors. Once the
 * name passes the blank check, the item is looked up by Id to decide which of two rules applies. A
 * new template must not reuse another template's name, and an existing template must keep its
 * stored name.
 */
using Common;
using Database.Update;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfTemplateUpdateValidator
    {
        public const int LOCATIONTEMPLATE_NAME_MAX_LENGTH = 255;

        public static List<ValidationError> Validate(this WcfTemplateUpdate item, DbConnection dbConnection, bool isServiceDb)
        {
            item.CleanUpStringProperties();

            var errors = new List<ValidationError>();

            var updater = new LocationTemplateDb(dbConnection, isServiceDb);

            if (string.IsNullOrWhiteSpace(item.Name))
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Empty, FieldTypes.Name, item.Name, null));
            }
            else
            {// check length and dupe name
                if (item.Name.Length > LOCATIONTEMPLATE_NAME_MAX_LENGTH)
                {
                    errors.Add(new ValidationError(item.Id, ValidationErrorTypes.MaximumLengthExceeded, FieldTypes.Name, item.Name, $"{GUIStrings.Max} = {LOCATIONTEMPLATE_NAME_MAX_LENGTH}"));
                }

                WcfTemplateUpdate existingTempl = updater.GetById(item.Id);
                // No stored record for this Id means a new template. A result of -1 from
                // GetIdByName is treated as no match, and a match with this item's own Id is not a
                // duplicate.
                if (existingTempl == null)
                {//  new
                    var existingId = updater.GetIdByName(item.Name);
                    if (existingId != -1 && existingId != item.Id)
                    {
                        errors.Add(new ValidationError(item.Id, FieldTypes.Name, existingId, item.Name, null));
                    }
                }
                else
                {// update
                    // The comparison is exact and case-sensitive, so renaming an existing
                    // template, even only in letter case, gives a ChangeForbidden error.
                    if (existingTempl.Name != item.Name)
                    {// amend
                        errors.Add(new ValidationError(item.Id, ValidationErrorTypes.ChangeForbidden, FieldTypes.Name, item.Name, null));
                    }
                }
            }
            return errors;
        }
    }
}
