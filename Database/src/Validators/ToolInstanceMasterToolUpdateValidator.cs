/*
 * Reports problems with both the tool and the new master tool in one pass. Every error is keyed to
 * toolId so the caller can tie it to the tool being moved.
 */
using System.Collections.Generic;
using System.Data.Common;
using Database.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace Database.Validators
{
    /// <summary>
    /// Checks a request to move a tool to another master tool: both must exist and be active.
    /// </summary>
    public static class ToolInstanceMasterToolUpdateValidator
    {
        public static List<ValidationError> Validate(int toolId, int newMasterToolId, DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
        {
            var errors = new List<ValidationError>();

            // The master tool is looked up even when the tool is missing, so both errors can
            // appear together.
            var tool = new WcfToolGetter(dbConnection).GetByPrimaryKey(toolId);
            if (tool == null)
                errors.Add(new ValidationError(toolId, ValidationErrorTypes.NotFound, FieldTypes.ToolID, toolId.ToString()));
            else if (tool.Deactivated)
                errors.Add(new ValidationError(toolId, ValidationErrorTypes.IsDeactivated, FieldTypes.ToolID, toolId.ToString()));

            var masterTool = new WcfMasterToolGetter(dbConnection, udfCache).GetByPrimaryKey(newMasterToolId);
            // A missing master tool reports its id, while a deactivated one reports its
            // PartNumber.
            if (masterTool == null)
                errors.Add(new ValidationError(toolId, ValidationErrorTypes.NotFound, FieldTypes.MasterToolPartNumber, newMasterToolId.ToString()));
            else if (masterTool.Deactivated)
                errors.Add(new ValidationError(toolId, ValidationErrorTypes.IsDeactivated, FieldTypes.MasterToolPartNumber, masterTool.PartNumber));

            return errors;
        }
    }
}
