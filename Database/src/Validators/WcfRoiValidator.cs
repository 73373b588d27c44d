/*
 * Rejects a region of interest with a negative X or Y, or with a width or height of zero or less;
 * an origin at 0, 0 passes.
 */
using System.Collections.Generic;
using twf = ToolControlSystem.Wcf;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace Database.Validators
{
    public static class WcfRoiValidator
    {
        public static List<ValidationError> Validate(this twf.WcfRoi item)
        {
            var errors = new List<ValidationError>();

            if(item.X < 0 || item.Y < 0 || item.Width <= 0 || item.Height <= 0)
                errors.Add(new ValidationError(item.ID, ValidationErrorTypes.Invalid, FieldTypes.Default, item.LogInfo(), null));
           
            return errors;
        }
    }
}
