/*
 * Checks a proposed set of parent–child links for one kit tool and returns the errors found. A
 * parent whose issue behavior is not Kit passes only with no links; any links get an error, and
 * the checks below still run. The checks then cover the whole set: duplicate entries, and entries
 * naming no child. Each link is then checked for the child's own issue behavior, a matching device
 * location, not deactivated, no pocket, and membership in a different kit. The existing
 * parent–child table is read lazily and at most once per call.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Database.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfToolsParentChildValidator
    {
        public static List<ValidationError> Validate(
            this WcfToolsParentChild[] parentChilds,
            WcfTool parentTool,
            IssueBehavior parentIssueBehavior,
            DbConnection dbConnection,
            IUserDefinedFieldCacheProvider udfCache)
        {
            var errors = new List<ValidationError>();
            var toolGetter = new WcfToolGetter(dbConnection);
            // A non-kit parent with no links returns a fresh empty list at once, skipping the
            // master-tool cache and all later queries.
            if (parentIssueBehavior != IssueBehavior.Kit)
            {
                if (parentChilds.Count() != 0)
                {
                    errors.Add(
                        new ValidationError(
                            parentTool.ID,
                            ValidationErrorTypes.InvalidValue,
                            FieldTypes.UNSPECIFIED,
                            parentIssueBehavior.ToString(),
                            $"{GUIStrings.Kit} {GUIStrings.IssueBehavior}: {GUIStrings.Invalid}"));
                }
                else
                {
                    return new List<ValidationError>();
                }
            }

            // Duplicates are found by comparing the distinct count with the total. What counts as
            // equal depends on the equality defined by WcfToolsParentChild, and duplicates yield
            // one error in all.
            var uniqueKeys = parentChilds.Distinct().Count() == parentChilds.Count();
            if (!uniqueKeys)
            {
                errors.Add(
                    new ValidationError(
                        parentTool.ID,
                        ValidationErrorTypes.InvalidValue,
                        FieldTypes.UNSPECIFIED,
                        string.Empty,
                        $"{GUIStrings.Kit} {GUIStrings.ToolID}: {GUIStrings.NotUnique}"));
            }
            // An entry with none of the three child references fails this check, and the loop
            // later skips it because it resolves to no child.
            if (parentChilds.Any(kt => kt.NewChildTool == null && kt.ChildId == null && kt.ChildMasterId == null))
            {
                errors.Add(
                    new ValidationError(
                        parentTool.ID,
                        ValidationErrorTypes.InvalidValue,
                        FieldTypes.UNSPECIFIED,
                        string.Empty,
                        "ParentChild updates must contain either NewChildTool, ChildId or ChildMasterId"));
            }
            List<WcfToolsParentChild> toolChildren = null;
            var masterToolGetter = new WcfMasterToolGetter(dbConnection, udfCache);
            // A single primary-key cache serves every master lookup in the loop, instead of one
            // query per child.
            var masterToolCache = masterToolGetter.GetPrimaryKeyCache();
            foreach (var kt in parentChilds)
            {
                // A new child tool's ToolChange takes priority, and otherwise the existing tool is
                // loaded by ChildId. Entries with only ChildMasterId, or an ID with no tool row,
                // resolve to null and are skipped.
                var child = kt.NewChildTool?.ToolChange ?? ((kt.ChildId == null) ? null : toolGetter.GetByPrimaryKey(kt.ChildId.Value));
                if (child == null)
                {
                    continue;
                }
                // For a new child, the behavior comes from its new master info when that is given,
                // and otherwise from the cached master of its MasterToolID.
                var childIssueBehavior = kt.NewChildTool?.NewToolMasterInfo?.IssueBehavior ?? masterToolCache.Get(child.MasterToolID).IssueBehavior;
                if (!childIssueBehavior.ValidToolChild())
                {
                    errors.Add(CreateIssueBehaviorValidationError(kt.ParentId, kt.ChildId, childIssueBehavior));
                }
                var childID = child.ID;
                // Parent and child must share a device location. The value shows both, for example
                // "12 <> 15", and the message holds the child ID.
                if (parentTool.DeviceLocationID != child.DeviceLocationID)
                {
                    errors.Add(
                        new ValidationError(
                            parentTool.ID,
                            ValidationErrorTypes.InvalidValue,
                            FieldTypes.DeviceLocationID,
                            $"{parentTool.DeviceLocationID} <> {child.DeviceLocationID}",
                            childID.ToString()));
                }

                if (child.Deactivated)
                {
                    errors.Add(
                        new ValidationError(
                            parentTool.ID,
                            ValidationErrorTypes.InvalidValue,
                            FieldTypes.Deactivated,
                            string.Empty,
                            $"{GUIStrings.Kit} {GUIStrings.Tool}: {childID}"));
                }

                if (child.PocketID != null)
                {
                    errors.Add(
                        new ValidationError(
                            parentTool.ID,
                            ValidationErrorTypes.InvalidValue,
                            FieldTypes.UNSPECIFIED,
                            string.Empty,
                            $"{GUIStrings.KitToolHasPocket}: {childID}"));
                }

                // Only links to existing tools are checked against other kits, since a new child
                // tool cannot already belong to one.
                if (kt.NewChildTool == null && kt.ChildId != null)
                {
                    if (toolChildren == null)
                    {
                        toolChildren = new WcfToolsParentChildGetter(dbConnection).GetAll();
                    }
                    // Rows for this same parent are ignored, so re-submitting an existing child of
                    // this kit is not flagged.
                    if (toolChildren.Any(x => x.ParentId != parentTool.ID && x.ChildId == childID))
                    {
                        errors.Add(
                            new ValidationError(
                                parentTool.ID,
                                ValidationErrorTypes.InvalidValue,
                                FieldTypes.UNSPECIFIED,
                                string.Empty,
                                $"{GUIStrings.ToolAlreadyInKit}: {childID}"));
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// A null childId means the child is a new tool, so GUIStrings.New takes the place of an ID
        /// in the error value.
        /// </summary>
        public static ValidationError CreateIssueBehaviorValidationError(int parentId, int? childId, IssueBehavior issueBehavior)
        {
            return new ValidationError(
                parentId,
                ValidationErrorTypes.InvalidValue,
                FieldTypes.IssueBehavior,
                childId?.ToString() ?? GUIStrings.New,
                $"{GUIStrings.IssueBehavior}: {issueBehavior}");
        }
    }
}
