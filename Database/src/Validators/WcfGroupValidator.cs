/*
 * Validates a group before saving and returns all errors found. The name must be present, at most
 * 50 characters and not held by another group. The home location must exist, be active and pass
 * IsValidGeneralHomeLocation. Lookups go through getters built on the given connection.
 */
using Common;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Enums;

namespace Database.Validators
{
    public static class WcfGroupValidator
    {
        public const int GROUP_NAME_MAX_LENGTH = 50;

        public static List<ToolControlSystem.ValidationError> Validate(this ToolControlSystem.Wcf.WcfGroup item, DbConnection dbConnection, bool isServiceDb)
        {
            item.CleanUpStringProperties();

            List<ToolControlSystem.ValidationError> result = new List<ToolControlSystem.ValidationError>();

            if (string.IsNullOrWhiteSpace(item.Name))
            {
                result.Add(new ToolControlSystem.ValidationError(item.Id,
                    ToolControlSystem.Enums.ValidationErrorTypes.Missing,
                    ToolControlSystem.Enums.FieldTypes.Name,
                    item.Name));
            }
            else
            {
                // The extra text pairs the localized Max label with the limit, giving the label
                // followed by " = 50".
                if (item.Name.Length > GROUP_NAME_MAX_LENGTH)
                {
                    result.Add(new ToolControlSystem.ValidationError(item.Id,
                        ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                        ToolControlSystem.Enums.FieldTypes.Name, 
                        item.Name, 
                        string.Format("{0} = {1}",ToolControlSystem.LocalizedText.GUIStrings.Max, GROUP_NAME_MAX_LENGTH)));
                }

                // Uniqueness is checked even when the name is too long, so both errors can be
                // reported; a match with the same Id is the group itself and passes.
                ToolControlSystem.Wcf.WcfGroup existingItem = new Getters.WcfGroupGetter(dbConnection).GetByName(item.Name);
                if (existingItem != null && existingItem.Id != item.Id)
                {
                    result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.FieldTypes.Name, existingItem.Id, item.Name));
                }
            }

            // Runs whatever the name checks found; a missing location gives an error with a null
            // display name.
            ToolControlSystem.Wcf.WcfLocation existingLocation = new Getters.WcfLocationGetter(dbConnection).GetByPrimaryKey(item.HomeLocationId);
            if (!(existingLocation != null && !existingLocation.Deactivated && existingLocation.LocationType.IsValidGeneralHomeLocation()))
            {
                result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.ValidationErrorTypes.Invalid,
                    ToolControlSystem.Enums.FieldTypes.HomeLocationId,
                    existingLocation?.DisplayName));
            }

            return result;
        }
    }
}
