/*
 * Validates quantity monitor limits, singly or as an array, and collects errors instead of
 * throwing. The array overload concatenates per-item results, and the single-item overload passes
 * the monitor's own values to the override form, which performs the actual checks.
 */
using System.Collections.Generic;

using Common;

using ToolControlSystem;
using ToolControlSystem.Enums;
namespace Database.Validators
{
    public static class WcfToolQuantityMonitorValidator
    {
        public static List<ValidationError> Validate(this ToolControlSystem.Wcf.WcfToolQuantityMonitor[] items)
        {
            var errors = new List<ValidationError>();

            foreach (ToolControlSystem.Wcf.WcfToolQuantityMonitor qm in items)
            {
                errors.AddRange(Validate(qm));
            }
            return errors;
        }

        public static List<ValidationError> Validate(this ToolControlSystem.Wcf.WcfToolQuantityMonitor qtyMon)
        {
            return Validate(qtyMon, qtyMon.Minimum, qtyMon.Maximum, qtyMon.ReorderPoint, qtyMon.ReorderQuantity);
        }

        /// <summary>
        /// The overrides let a caller test proposed limits before storing them; errors are keyed by
        /// MasterToolID and messages are prefixed with LocationPath.
        /// </summary>
        public static List<ValidationError> Validate(this ToolControlSystem.Wcf.WcfToolQuantityMonitor qtyMon,
            decimal? minimumOverride,
            decimal? maximumOverride,
            decimal? reorderPointOverride,
            decimal? reorderQuantityOverride
            )
        {
            var errors = new List<ValidationError>();
            int idToUse = qtyMon.MasterToolID;
            string locationPath = qtyMon.LocationPath;


            // Lifted nullable comparison: if either bound is null the result is false and no error
            // is added, so minimum 5 with no maximum passes while 5 against 3 fails.
            if (minimumOverride > maximumOverride)
                errors.Add(new ValidationError(idToUse, ToolControlSystem.Enums.ValidationErrorTypes.UnexpectedData,
                    FieldTypes.QtyMonitorMinimum, minimumOverride.ToString(), $"{locationPath}: {FieldTypes.QtyMonitorMinimum} ({minimumOverride}) > {FieldTypes.QtyMonitorMaximum} ({maximumOverride})"));

            // Each value is checked for negativity on its own, so one input can yield both an
            // ordering error and a negative error, e.g. minimum -1 with maximum -2.
            errors.AddRange(ValidationHelper.CheckForNegative<decimal>(minimumOverride, idToUse, FieldTypes.QtyMonitorMinimum, locationPath));
            errors.AddRange(ValidationHelper.CheckForNegative<decimal>(maximumOverride, idToUse, FieldTypes.QtyMonitorMaximum, locationPath));
            errors.AddRange(ValidationHelper.CheckForNegative<decimal>(reorderPointOverride, idToUse, FieldTypes.QtyMonitorReorderPoint, locationPath));
            errors.AddRange(ValidationHelper.CheckForNegative<decimal>(reorderQuantityOverride, idToUse, FieldTypes.QtyMonitorReorderQuantity, locationPath));

            return errors;
        }
    }
}
