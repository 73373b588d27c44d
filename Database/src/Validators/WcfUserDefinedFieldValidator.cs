/*
 * Validates a user-defined field before it is saved. For a stored field, changes to target table
 * or data type are reported as ignored. For a new one, it checks that no deletion is requested and
 * that both enum values are defined. The name must be present and at most 50 characters. When
 * uniqueness is enforced and the field is not being deleted, the name must also differ from the
 * other fields of its target table, which is capped at 20 fields.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using Common;
using Database.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfUserDefinedFieldValidator
    {
        public static List<ValidationError> Validate(this WcfUserDefinedField item, DbConnection dbConnection, bool enforceUniqueNames, List<WcfUserDefinedField> otherItems = null)
        {
            item.CleanUpStringProperties();

            var errors = new List<ValidationError>();

            var itemDb = new WcfUserDefinedFieldGetter(dbConnection).GetByPrimaryKey(item.ID);
            if (itemDb != null)
            {
                if (itemDb.TargetTable != item.TargetTable)
                {
                    // The stored value, not the requested one, goes into the error, showing what
                    // the field keeps.
                    errors.Add(new ValidationError(item.ID, ValidationErrorTypes.UpdateIgnored, FieldTypes.Udf_TargetTable, itemDb.TargetTable.ToString()));
                }
                if (itemDb.DataType != item.DataType)
                {
                    errors.Add(new ValidationError(item.ID, ValidationErrorTypes.UpdateIgnored, FieldTypes.Udf_DataType, itemDb.DataType.ToString()));
                }
            }
            else
            {
                if (item.Delete)
                {
                    // Deleting a field that is not stored is reported as ParentNotFound.
                    errors.Add(new ValidationError(item.ID, ValidationErrorTypes.ParentNotFound, FieldTypes.None, nameof(WcfUserDefinedField.ID)));
                }

                // Enum.IsDefined catches integers cast into the enum that match no named member.
                if (!Enum.IsDefined(typeof(UserDefinedFieldTargets), item.TargetTable))
                {
                    errors.Add(new ValidationError(item.ID, ValidationErrorTypes.InvalidValue, FieldTypes.Udf_TargetTable, item.TargetTable.ToString()));
                }

                if (!Enum.IsDefined(typeof(UserDefinedFieldDataTypes), item.DataType))
                {
                    errors.Add(new ValidationError(item.ID, ValidationErrorTypes.InvalidValue, FieldTypes.Udf_DataType, item.DataType.ToString()));
                }
            }

            if (item.NameText == null)
            {
                errors.Add(new ValidationError(item.ID, ValidationErrorTypes.CannotBeNull, FieldTypes.Verification_Name, string.Empty));
            }
            else
            {
                errors.AddRange(item.NameText.Validate(FieldTypes.Verification_Name, item.ID, 50));
                if (!item.Delete && enforceUniqueNames)
                {
                    if (otherItems == null)
                    {
                        // Without a supplied list, the fields of the item's target table are read
                        // from the database. The same list then also feeds the count limit below.
                        otherItems = new WcfUserDefinedFieldGetter(dbConnection).FilterByTargetTable(item.TargetTable);
                    }
                    foreach (var otherItem in otherItems)
                    {
                        // The item's own stored copy is skipped, so saving it unchanged is not a
                        // clash with itself.
                        if (item.ID != otherItem.ID)
                        {
                            if (item.NameText.IsNotUnique(otherItem.NameText, out var language))
                            {
                                // When the other name is localized, the error also shows that name
                                // and the language in which the two names clash.
                                var extraInfo = otherItem.NameText.Localized ? $"{otherItem.NameText}: {language}" : null;
                                errors.Add(new ValidationError(item.ID, FieldTypes.Verification_Name, otherItem.ID, item.NameText.ToString(language.ToCultureString()), extraInfo));
                                // Only the first clash is reported.
                                break;
                            }
                        }
                    }

                    // The limit is 20 fields per target table, with the item itself counted.
                    // otherItems may already contain this item when it is stored, so it is
                    // left out of the count. This is reported under Tool_User01.
                    if (otherItems.FindAll(o => o.ID != item.ID).Count + 1 > 20)
                    {
                        // With 19 other fields the count is 20 and passes. With 20 others it is 21
                        // and this error is added.
                        errors.Add(new ValidationError(item.ID, ValidationErrorTypes.TooMany, FieldTypes.Tool_User01, item.TargetTable.GetUserFacingObjectTypeName(), 20.ToString()));
                    }
                }
            }

            return errors;
        }
    }
}
