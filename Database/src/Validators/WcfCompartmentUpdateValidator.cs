/*
 * Validates a batch of compartment updates: the updates that are not deletions go through the
 * general compartment list validator, then the ClearAllPreviousItems flag is checked for the whole
 * batch, and, when a connection is given, every referenced tool must exist and be active. The two
 * public entry points differ only in whether that database tool check runs. String properties of
 * every update are cleaned in place only after all checks have run.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using System.Data.Common;
using Database.Getters;

namespace Database.Validators
{
    public static class WcfCompartmentUpdateValidator
    {
        public static List<ValidationError> Validate(this List<WcfCompartmentUpdate> updates, DbConnection dbConnection)
        {
            // Passing the connection turns on the per-update tool lookup.
            return ValidateCommon(updates, dbConnection);
        }
        public static List<ValidationError> ValidateWithoutToolCheck(this List<WcfCompartmentUpdate> updates)
        {
            // A null connection makes the shared routine skip every tool query, so no database
            // access is needed.
            return ValidateCommon(updates, null);
        }

        /// <summary>
        /// Deleting updates are left out of the general compartment validation but still take part
        /// in the flag and tool checks below. The error list returned by the general validator is
        /// extended in place.
        /// </summary>
        private static List<ValidationError> ValidateCommon(this List<WcfCompartmentUpdate> updates, DbConnection dbConnection)
        {
            // Pass through to standard compartment validator first
            var errors = updates.Where(u => !u.IsDeleting).Cast<WcfCompartment>().ToList().Validate();

            // Validate ClearAllPreviousItems
            if (updates.Any(u => u.ClearAllPreviousItems))
            {
                // The flag is accepted only when the batch is exactly one deleting update whose
                // CompartmentNumber is -2. Any other shape adds one error that is reported against
                // the first update.
                if (!(updates.Count == 1 && updates[0].IsDeleting && ((WcfCompartment)updates[0]).CompartmentNumber == -2))
                {
                    errors.Add(new ValidationError(((WcfCompartment)updates[0]).ID, ValidationErrorTypes.InvalidFormat, FieldTypes.None, $"Invalid format for ClearAllPreviousItems true", $"count: {updates.Count}, update: { ((WcfCompartment)updates[0]).LogInfo() }"));
                }
            }
            
            // Validate tool load permission
            if (dbConnection != null)
            {
                WcfToolGetter toolGetter = new WcfToolGetter(dbConnection);
                foreach (var update in updates)
                {
                    if (update.ToolID != null)
                    {
                        // Every update with a ToolID is looked up, deleting ones included. A
                        // missing tool and a deactivated tool each give their own error type.
                        var tool = toolGetter.GetByPrimaryKey((int)update.ToolID);
                        if (tool == null)
                        {
                            errors.Add(new ValidationError(update.ID, ValidationErrorTypes.ObjectNotFound, FieldTypes.ToolId, update.CompartmentNumber.ToString(), $"Tool not found in database"));
                        }
                        else if (tool.Deactivated)
                        {
                            errors.Add(new ValidationError(update.ID, ValidationErrorTypes.PropertyChangeNotAllowed, FieldTypes.ToolId, update.CompartmentNumber.ToString(), $"Cannot load deactivated tool in compartment"));
                        }
                    }
                }
            }
            

            foreach (var comp in updates)
            {
                // Cleaning runs after validation, so the checks above saw the strings as received,
                // and the caller's objects are changed.
                comp.CleanUpStringProperties();
            }

            return errors;
        }
    }
}
