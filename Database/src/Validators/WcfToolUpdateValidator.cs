/*
 * Validates a batch of tool updates and collects errors from every update instead of stopping at
 * the first. Each update is cleaned and its tool is checked by the tool validator. Its device
 * location is checked when a source location is given, and an issued tool sent without its flag is
 * reported.
 */
using System.Data.Common;
using System.Collections.Generic;
using Common;
using Database.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlSystem.Interfaces;

namespace Database.Validators
{
    public static class WcfToolUpdateValidator
    {
        public static List<ValidationError> Validate(this List<WcfToolUpdate> updates, DbConnection dbConnection, bool isServiceDb, IUserDefinedFieldCacheProvider udfCache, int? updateSourceLocationId = null)
        {
            var errors = new List<ValidationError>();
            var toolGetter = new WcfToolGetter(dbConnection);

            foreach (var update in updates)
            {
                update.CleanUpStringProperties();

                if (update.Tool != null)
                {
                    errors.AddRange(update.Tool.Validate(dbConnection, isServiceDb, udfCache));
                }

                // Without a source location no ownership check is made. A tool ID not found in the
                // database is also skipped.
                if (updateSourceLocationId != null)
                {
                    var tool = toolGetter.GetByPrimaryKey(update.ToolID);
                    if (tool != null)
                    {
                        var deviceLocation = new WcfLocationGetter(dbConnection).GetByPrimaryKey(tool.DeviceLocationID);
                        // The update is ignored unless the tool's device location is deactivated,
                        // is the source location itself, or is a ToolControl location.
                        if (!deviceLocation.Deactivated && deviceLocation.Id != updateSourceLocationId && deviceLocation.LocationType != LocationTypes.ToolControl)
                        {
                            errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.UpdateIgnored, FieldTypes.Location, deviceLocation.Id.ToString(), $"The tool is the responsibility of another device. {deviceLocation.DisplayName}"));
                        }
                    }
                }

                // IssuedTool is only honoured together with UpdateIssuedTool, so a value sent
                // without the flag is reported.
                if (update.IssuedTool != null && !update.UpdateIssuedTool)
                {
                    errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.InvalidValue, FieldTypes.None, string.Empty, "Issued tool has value with no UpdateIssuedTool flag"));
                }
            }
            return errors;
        }
    }
}
