/*
 * Validates a certification by looking it up in the database. The lookup decides whether this is a
 * creation, which needs valid CustomText, or a change to a saved item, where the text may not
 * change. For a saved item flagged for deletion, employee links and master tool links are queried.
 * Any remaining link blocks the deletion with one summary error per link kind. Strings are cleaned
 * before anything is compared.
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
    public static class WcfCertificationValidator
    {
        public static List<ValidationError> Validate(this WcfCertification item, DbConnection dbConnection)
        {
            item.CleanUpStringProperties();

            var errors = new List<ValidationError>();

            // A missing saved row is treated as creation, so an unknown non-zero Id is validated
            // as a new item too.
            var savedItem = new Database.Getters.WcfCertificationGetter(dbConnection).GetByPrimaryKey(item.Id);

            // Creation
            if (savedItem == null)
            {
                if (item.CustomText == null)
                {
                    errors.Add(new ValidationError(item.Id, ValidationErrorTypes.MissingRequiredField, FieldTypes.None, string.Empty, nameof(item.CustomText)));
                }
                else
                {
                    // Creation borrows the category name limit of 255 characters for the
                    // certification text.
                    errors.AddRange(item.CustomText.Validate(FieldTypes.Name, item.Id, WcfCategoryUpdateValidator.CATEGORY_NAME_MAX_LENGTH));
                }
            }
            else
            {
                // Omitting CustomText on an existing item skips the rename check. Any supplied
                // text that differs from the stored text is rejected.
                if (item.CustomText != null)
                {
                    // Prevent renames ( or any other text change, but rename is most likely scenario due to UI design )
                    if (!item.CustomText.TextEqual(savedItem.CustomText))
                    {
                        errors.Add(new ValidationError(item.Id, ValidationErrorTypes.PropertyChangeNotAllowed, FieldTypes.Name, string.Empty));
                    }
                }

                // Deletion - item is INACTIVE in database
                if (item.Delete) // We got an inactivation order, just below we check if it's valid
                {
                    // Both link kinds are checked, so a certification tied to employees and to
                    // master tools gets two errors.
                    CheckIfRelationshipsHolding(new EmployeeCertificationsGetter(dbConnection).FilterByCertificationId(item.Id), FieldTypes.EmployeeCertification, "employee", item, ref errors);
                    CheckIfRelationshipsHolding(new MasterTools_CertificationsGetter(dbConnection).FilterByCertificationId(item.Id), FieldTypes.ToolCertification, "master tool", item, ref errors);
                }
            }

            return errors;
        }

        /// <summary>
        /// Adds no error when the list is empty. Otherwise it reports the first linked Id1 plus a
        /// count of the rest, so links with Id1 42, 57 and 61 give "42,...+2". Only Add is done on
        /// the list, so the ref parameter is not needed for reassignment.
        /// </summary>
        private static void CheckIfRelationshipsHolding(List<WcfIdRelation> relationships, FieldTypes fieldType, string associationName, WcfCertification item, ref List<ValidationError> errors)
        {
            if (relationships.Count > 0)
            {
                var idList = relationships[0].Id1.ToString();
                if (relationships.Count > 1)
                {
                    idList += $",...+{ relationships.Count - 1 }";
                }
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.PropertyChangeNotAllowed, fieldType, idList, $"All {associationName} associations must be removed before certification deletion."));
            }
        }
    }
}
