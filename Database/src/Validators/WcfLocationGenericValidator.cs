/*
 * Validates a generic location before saving and returns all errors found. The name must be
 * present, at most 255 characters and not used by another generic location. When the stored record
 * is active and the incoming one is marked deactivated, the location must not be referenced by any
 * master-tool or tool parent-child link. One error is added per kind of link, naming only the
 * first link found.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Database.Getters;
using Common;

namespace Database.Validators
{
    public static class WcfLocationGenericValidator
    {
        public const int LOCATION_GENERIC_NAME_MAX_LENGTH = 255;

        public static List<ToolControlSystem.ValidationError> Validate(this ToolControlSystem.Wcf.WcfLocationGeneric generic, DbConnection dbConnection, bool isServiceDb)
        {
            generic.CleanUpStringProperties();

            List<ToolControlSystem.ValidationError> result = new List<ToolControlSystem.ValidationError>();

            Update.LocationGenericDb db = new Update.LocationGenericDb(dbConnection, isServiceDb);

            if (string.IsNullOrWhiteSpace(generic.Name))
            {
                result.Add(new ToolControlSystem.ValidationError(generic.Id, ToolControlSystem.Enums.ValidationErrorTypes.Missing,
                    ToolControlSystem.Enums.FieldTypes.Name,
                    generic.Name));
            }
            else
            {
                if (generic.Name?.Length > LOCATION_GENERIC_NAME_MAX_LENGTH)
                {
                    result.Add(new ToolControlSystem.ValidationError(generic.Id,
                        ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                        ToolControlSystem.Enums.FieldTypes.Name,
                        generic.Name,
                        string.Format("{0} = {1}", ToolControlSystem.LocalizedText.GUIStrings.Max, LOCATION_GENERIC_NAME_MAX_LENGTH)));
                }

                // GetIdByName returns -1 when no record has the name; a match with the same Id is
                // this record and passes.
                int existingId = db.GetIdByName(generic.Name);
                if (existingId != -1 && existingId != generic.Id)
                {
                    result.Add(new ToolControlSystem.ValidationError(generic.Id, ToolControlSystem.Enums.FieldTypes.Name, existingId, generic.Name));
                }
            }

            // The stored copy is compared with the incoming one to detect deactivation; if no
            // record is found, the in-use checks are skipped.
            ToolControlSystem.Wcf.WcfLocationGeneric update = db.GetById(generic.Id);
            if (update != null)
            {
                // Only the switch from active to deactivated is guarded; saving an already
                // deactivated location or reactivating one runs no usage check.
                if (!update.Deactivated && generic.Deactivated)
                {
                    List<ToolControlSystem.Wcf.WcfMasterToolParentChild> masterToolPcs = new Getters.WcfMasterToolParentChildGetter(dbConnection).FilterByLocationGenericsId(generic.Id);
                    if (masterToolPcs.Count() > 0)
                    {
                        // Only the first link is reported, with its ParentId and ChildId in the
                        // value, for example "ParentId=3; ChildId=8;".
                        ToolControlSystem.Wcf.WcfMasterToolParentChild i = masterToolPcs[0];
                        result.Add(new ToolControlSystem.ValidationError(generic.Id,
                            ToolControlSystem.Enums.ValidationErrorTypes.LocationInUse,
                            ToolControlSystem.Enums.FieldTypes.WcfMasterToolParentChild,
                            $"ParentId={i.ParentId}; ChildId={i.ChildId};", 
                            $"{ToolControlSystem.LocalizedText.GUIStrings.MasterTool}: {ToolControlSystem.LocalizedText.GUIStrings.Kit}"));
                    }

                    // Tool links are checked separately, so a location used by both kinds of link
                    // yields two errors.
                    List<ToolControlSystem.Wcf.WcfToolsParentChild> toolPcs = new Getters.WcfToolsParentChildGetter(dbConnection).
                        FilterByLocationGenericId(generic.Id);
                    if (toolPcs.Count() > 0)
                    {
                        ToolControlSystem.Wcf.WcfToolsParentChild i = toolPcs[0];
                        result.Add(new ToolControlSystem.ValidationError(generic.Id,
                            ToolControlSystem.Enums.ValidationErrorTypes.LocationInUse,
                            ToolControlSystem.Enums.FieldTypes.WcfMasterToolParentChild,
                            $"ParentId={i.ParentId}; ChildId={i.ChildId};",
                            $"{ToolControlSystem.LocalizedText.GUIStrings.Tool}: {ToolControlSystem.LocalizedText.GUIStrings.Kit}"));
                    }
                }
            }

            return result;
        }
    }
}
