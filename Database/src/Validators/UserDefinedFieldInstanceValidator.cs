/*
 * Checks the user-defined field values supplied for one object against the field definitions of
 * its target table, collecting ValidationError entries rather than throwing. Definitions come from
 * the cache when one is passed, otherwise from a database query. When indices are supplied, they
 * must match the definitions one-to-one and in the same order before any value is looked at; a
 * mismatch returns one error at once. Values are then paired with definitions purely by position
 * and type-checked according to each definition's DataType. Text values are cleaned in place, so
 * the caller's array is changed.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using WcfUserDefinedFieldGetter = Database.Getters.WcfUserDefinedFieldGetter;

namespace Database.Validators
{
    public static class UserDefinedFieldInstanceValidator
    {
        /// <summary>
        /// A null or empty values array skips every check and yields an empty list. A null index
        /// array skips the order check, so values are matched by position alone. Definitions with
        /// no value at their position, such as the third of three when two values arrive, are never
        /// checked.
        /// </summary>
        public static List<ValidationError> Validate(object[] userDefinedFieldValues, int[] userDefinedFieldIndeces, int objectId, IUserDefinedFieldCacheProvider udfCache, DbConnection dbConnection, UserDefinedFieldTargets tableType)
        {
            List<ValidationError> errors = new List<ValidationError>();

            if( userDefinedFieldValues?.Length > 0)
            {
                // The same list is used for the order check and for pairing values, so its order
                // must be the order the caller built the values in.
                List<WcfUserDefinedField> userDefinedFields = udfCache != null ? udfCache.GetUserDefinedFieldCache(tableType) : new WcfUserDefinedFieldGetter(dbConnection).FilterByTargetTable(tableType);
                // index of each user defined field is unique, index for each field can be used to identify specific saved field

                if (userDefinedFieldIndeces != null)
                {
                    // For example, indices [5,7,9] against definitions with IDs [5,9,7] pass this
                    // count check but fail at position 1 below. A count of 2 against 3 definitions
                    // fails here.
                    if (userDefinedFieldIndeces.Length == userDefinedFields.Count) // order of the fields might be messed up
                    {
                        for (int i = 0; i < userDefinedFieldIndeces.Length; i++)
                        {
                            // Any single mismatch produces one ExternalIndex error for the whole
                            // object, returned without validating any values.
                            if (userDefinedFieldIndeces[i] != userDefinedFields[i].ID) // order of the fields is definitely messed up
                            {
                                errors.Add(new ValidationError(objectId, ValidationErrorTypes.ExternalIndex, FieldTypes.UserDefinedField, tableType.GetUserFacingObjectTypeName(), null));
                                return errors;
                            }
                        }
                    }
                    else // some fields has been changed in the UI
                    {
                        errors.Add(new ValidationError(objectId, ValidationErrorTypes.ExternalIndex, FieldTypes.UserDefinedField, tableType.GetUserFacingObjectTypeName(), null));
                        return errors;
                    }
                }

                // Surplus values are reported as one error, and none of the values are then
                // type-checked. Equal or fewer values fall through to the per-position loop.
                if (userDefinedFieldValues.Length > userDefinedFields.Count)
                {
                    errors.Add(new ValidationError(objectId, ValidationErrorTypes.StringTooLong, FieldTypes.UserDefinedField, string.Format("Number of provided fields exceeds defined number"), null));
                }
                else
                {
                    for (int i = 0; i < userDefinedFieldValues.Length; i++)
                    {
                        // Each value is validated against the definition at the same position, so
                        // a value of null passes for every data type. A DataType matching none of
                        // the cases adds no error.
                        WcfUserDefinedField currentDefinedField = userDefinedFields[i];
                        object val = userDefinedFieldValues[i];
                        
                        switch (currentDefinedField.DataType)
                        {
                            case UserDefinedFieldDataTypes.TEXT:
                                if (val == null)
                                    break;

                                if (val is string s)
                                {
                                    // The cleaned string replaces the caller's element, while the
                                    // 255-character check below measures the string as it was
                                    // received.
                                    userDefinedFieldValues[i] = s.CleanUpString();
                                    if (s.Length > 255)
                                        errors.Add(new ValidationError(objectId, ValidationErrorTypes.StringTooLong, FieldTypes.UserDefinedField, s, currentDefinedField.NameText.ToString()));
                                }
                                else
                                    errors.Add(new ValidationError(objectId, ValidationErrorTypes.InvalidFormat, FieldTypes.UserDefinedField, "Value is not string", currentDefinedField.NameText.ToString()));
                                break;
                            case UserDefinedFieldDataTypes.DATE:
                                if (val == null)
                                    break;

                                if (val is DateTime d)
                                {
                                    // The bounds are the SQL Server datetime range, 1 January 1753
                                    // to 31 December 9999, so a DateTime.MinValue value is
                                    // rejected.
                                    if (d < SqlDateTime.MinValue.Value || d > SqlDateTime.MaxValue.Value)
                                        errors.Add(new ValidationError(objectId, ValidationErrorTypes.InvalidFormat, FieldTypes.UserDefinedField, "Date out of range", currentDefinedField.NameText.ToString()));
                                }
                                else
                                {
                                    errors.Add(new ValidationError(objectId, ValidationErrorTypes.InvalidFormat, FieldTypes.UserDefinedField, "Value is not date", currentDefinedField.NameText.ToString()));
                                }
                                break;
                            case UserDefinedFieldDataTypes.YES_NO:
                                if (val == null)
                                    break;

                                if (!(val is bool))
                                {
                                    errors.Add(new ValidationError(objectId, ValidationErrorTypes.InvalidFormat, FieldTypes.UserDefinedField, "Value is not true/false", currentDefinedField.NameText.ToString()));
                                }
                                break;
                            case UserDefinedFieldDataTypes.INTEGER:
                                if (val == null)
                                    break;
                                // The pattern only matches a boxed int, so a boxed long or short
                                // with a small value is still reported as not an integer.
                                if (val is int num)
                                {
                                    if (num < int.MinValue || num > int.MaxValue)
                                        errors.Add(new ValidationError(objectId, ValidationErrorTypes.InvalidFormat, FieldTypes.UserDefinedField, "Integer out of range", currentDefinedField.NameText.ToString()));
                                }
                                else
                                {
                                    errors.Add(new ValidationError(objectId, ValidationErrorTypes.InvalidFormat, FieldTypes.UserDefinedField, "Value is not integer", currentDefinedField.NameText.ToString()));
                                }
                                break;
                            case UserDefinedFieldDataTypes.DECIMAL:
                                // Only a boxed decimal passes, so a double or int value for a
                                // decimal field is rejected.
                                if (val == null || val is decimal)
                                    break;

                                errors.Add(new ValidationError(objectId, ValidationErrorTypes.InvalidFormat, FieldTypes.UserDefinedField, "Value is not decimal", currentDefinedField.NameText.ToString()));
                                break;
                        }
                    }
                }
            }
            else
            {
                //No Fields to validate
            }

            return errors;
        }
    }
}
