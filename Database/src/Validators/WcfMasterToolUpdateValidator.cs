/*
 * Validates a master tool update as a whole and returns every error found rather than stopping at
 * the first. The stored tool with the update's id is read once and shared: it decides whether the
 * MasterTool part may be left out, it is passed to the master tool validator, and its id goes to
 * the tool data validator. Each maintenance entry must have a nonzero overdue limit, and each of
 * its warnings must not exceed its overdue limit. The kit template, quantity monitors and tool
 * data are then validated only when present.
 */
using System.Collections.Generic;
using System.Linq;
using WcfMasterToolUpdate = ToolControlSystem.Wcf.WcfMasterToolUpdate;
using WcfMasterTool = ToolControlSystem.Wcf.WcfMasterTool;
using WcfMasterMaintenance = ToolControlSystem.Wcf.WcfMasterMaintenance;
using ValidationError = ToolControlSystem.ValidationError;
using ValidationErrorTypes = ToolControlSystem.Enums.ValidationErrorTypes;
using FieldTypes = ToolControlSystem.Enums.FieldTypes;
using GUIStrings = ToolControlSystem.LocalizedText.GUIStrings;
using DbConnection = System.Data.Common.DbConnection;
using WcfMasterToolGetter = Database.Getters.WcfMasterToolGetter;
using WcfMaintenanceTypeGetter = Database.Getters.WcfMaintenanceTypeGetter;
using IUserDefinedFieldCacheProvider = ToolControlSystem.Interfaces.IUserDefinedFieldCacheProvider;
using Common;

namespace Database.Validators
{
    public static class WcfMasterToolUpdateValidator
    {
        public static List<ValidationError> Validate(this WcfMasterToolUpdate update, DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache, bool isServiceDb)
        {
            update.CleanUpStringProperties();
            List<ValidationError> errors = new List<ValidationError>();

            WcfMasterToolGetter wcfMasterToolGetter = new WcfMasterToolGetter(dbConnection, udfCache);
            // Null here means no stored tool has this id, and the checks below treat that as a new
            // tool.
            WcfMasterTool previous = wcfMasterToolGetter.GetByPrimaryKey(update.Id);
            // A missing MasterTool is an error only for a new tool; for an existing one the tool
            // fields are simply not checked.
            if (update.MasterTool == null) {
                if (previous == null)
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.Null, FieldTypes.Default, string.Empty, "MasterTool"));
            }
            else {
                errors.AddRange(update.MasterTool.Validate(previous, dbConnection, update.UserDefinedFieldIndeces, udfCache));
            }

            // A null array makes the Length test null, which is not greater than zero, so no
            // maintenance entry is checked.
            if (update.MasterMaintenances?.Length > 0) {
                foreach (WcfMasterMaintenance mm in update.MasterMaintenances) {
                    // Null overdue values count as zero. When all four are zero, the entry gets
                    // one error naming its maintenance type, and its warning checks are skipped.
                    if (new (string Name, int? Overdue, int? Warning)[] {
                        (GUIStrings.Days, mm.OverdueDays, mm.WarningDays),
                        (GUIStrings.MaintenanceCycles, mm.OverdueMaintCycles, mm.WarningMaintCycles),
                        (GUIStrings.MaintenanceIssues, mm.OverdueIssues, mm.WarningIssues),
                        (GUIStrings.MaintenanceUses, mm.OverdueUses, mm.WarningUses),
                    }.All(ml => ml.Overdue.GetValueOrDefault() == 0)) {
                        errors.Add(new ValidationError(update.Id, ValidationErrorTypes.Null, FieldTypes.MaintenanceType, string.Empty, GetMaintenanceTypeName(mm.MaintenanceTypeId, dbConnection) ?? ""));
                        continue;
                    }
                    // A pair fails when its warning is set and its overdue limit is missing or
                    // smaller. For example, warning 10 days with overdue 7 fails, 7 with 7 passes,
                    // and warning uses 5 with no overdue uses fails.
                    List<(string Name, int? Overdue, int? Warning)> invalidList = new (string Name, int? Overdue, int? Warning)[] {
                        (GUIStrings.Days, mm.OverdueDays, mm.WarningDays),
                        (GUIStrings.MaintenanceCycles, mm.OverdueMaintCycles, mm.WarningMaintCycles),
                        (GUIStrings.MaintenanceIssues, mm.OverdueIssues, mm.WarningIssues),
                        (GUIStrings.MaintenanceUses, mm.OverdueUses, mm.WarningUses),
                    }.Where(ml => ml.Warning != null && (ml.Overdue == null || ml.Warning > ml.Overdue)).ToList();
                    invalidList.ForEach(ml => errors.Add(new ValidationError(update.Id, ValidationErrorTypes.Invalid, FieldTypes.MaintenanceAsset, ml.Name,
                        $"{GetMaintenanceTypeName(mm.MaintenanceTypeId, dbConnection)}: {ml.Name}\n{GUIStrings.MaintenanceWarningMustBeLessThanStandardPeriod}")));
                }
            }
            if (update.KitTemplate != null)
                errors.AddRange(WcfMasterToolParentChildValidator.Validate(update.KitTemplate, dbConnection, udfCache));
            if (update.ToolQuantityMonitors != null)
                errors.AddRange(WcfToolQuantityMonitorValidator.Validate(update.ToolQuantityMonitors));
            if (update.MasterToolData != null)
                errors.AddRange(WcfMasterToolDataValidator.Validate(update.MasterToolData, previous?.Id));

            return errors;
        }
        private static string GetMaintenanceTypeName(int id, DbConnection dbConnection) =>
            new WcfMaintenanceTypeGetter(dbConnection).GetByPrimaryKey(id).DisplayName;
    }
}
