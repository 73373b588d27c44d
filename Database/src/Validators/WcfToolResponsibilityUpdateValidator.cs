/*
 * Checks a batch request that moves responsibility for tools to or from a device and returns one
 * ValidationError per problem, never throwing for a failed rule. Tools, their master tools, the
 * target device and, when needed, the issued-tool list are all loaded up front. Rules that always
 * apply come first: a valid device location, the ID range, no duplicates, no kit children, pockets
 * or compartments, and not the device's own tool. The request's flags then add checks. Release
 * requests need an administration location, tools already on this device and durable tools only,
 * while other requests reject tools held by active non-admin locations.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Database.Getters;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfToolResponsibilityUpdateValidator
    {
        /// <summary>
        /// Every rule adds to one list rather than stopping early, so the caller sees all problems
        /// together; an empty list means the update passed.
        /// </summary>
        public static List<ValidationError> Validate(this WcfToolResponsibilityUpdate update, DbConnection dbConnection, int targetDeviceLocationId, IUserDefinedFieldCacheProvider udfCache)
        {
            var errors = new List<ValidationError>();
            var locationDb = new LocationDb(dbConnection, false);
            var locationGetter = new WcfLocationGetter(dbConnection);
            var toolGetter = new WcfToolGetter(dbConnection);
            // IDs with no matching tool row are dropped here, so rules that run over tools skip
            // them, while rules that run over update.ToolIds still see them.
            var tools = update.ToolIds
                              .Select(id => toolGetter.GetByPrimaryKey(id))
                              .Where(t => t != null)
                              .ToList();
            var targetDevice = new WcfDeviceGetter(dbConnection).GetByInventoryLocationId(targetDeviceLocationId);
            var masterToolGetter = new WcfMasterToolGetter(dbConnection, udfCache);
            // Distinct master IDs mean each master tool is fetched once even when many tools share
            // it.
            var masterTools = tools.Select(t => t.MasterToolID).Distinct().Select(mt => masterToolGetter.GetByPrimaryKey(mt)).ToList();

            // The issued list is loaded only when one of the two rules that read it will run, so
            // it stays null when both AllowIssue and AllowIssuedChild are true.
            List<int> issuedToolIds = null;
            if (!update.AllowIssue || !update.AllowIssuedChild)
            {
                var issuedToolGetter = new WcfIssuedToolGetter(dbConnection);
                issuedToolIds = issuedToolGetter.GetAll().Select(it => it.ToolId).ToList();
            }

            var parentChildGetter = new WcfToolsParentChildGetter(dbConnection);
            var targetDeviceLocation = locationGetter.GetByPrimaryKey(targetDeviceLocationId);
            // A location passes only if it exists, is a device and is a valid tool home. The error
            // is filed against the first requested tool, since it concerns the whole request.
            if (targetDeviceLocation == null || !targetDeviceLocation.LocationType.IsDevice() || !targetDeviceLocation.LocationType.IsValidToolHome())
             {
                errors.Add(new ValidationError(update.ToolIds.First(), ValidationErrorTypes.InvalidValue, FieldTypes.UNSPECIFIED, targetDeviceLocationId.ToString(), "Device location not found or not a device"));
            }
            // Any requested ID below 100000 is rejected. For example, IDs {50, 200000} give one
            // error for 50.
            errors.AddRange(update.ToolIds.Where(id => id < 100000).Select(id => new ValidationError(
                                                                                   id,
                                                                                   ValidationErrorTypes.InvalidValue,
                                                                                   FieldTypes.UNSPECIFIED,
                                                                                   string.Empty,
                                                                                   "Cannot transfer tool that hasn't been added to service")));
            // Grouping by ID yields one error per repeated ID, not per repeat. IDs {7, 7, 7} give
            // a single error for 7.
            errors.AddRange(update.ToolIds.GroupBy(u => u).Where(u => u.Count() > 1)
                                  .Select(u => new ValidationError(
                                              u.Key,
                                              ValidationErrorTypes.InvalidValue,
                                              FieldTypes.UNSPECIFIED,
                                              update.AdminLocationId.ToString(),
                                              "Duplicate toolID updates")));
            errors.AddRange(tools.Where(t => t.ParentToolID.HasValue)
                                 .Select(t => new ValidationError(
                                             t.ID,
                                             ValidationErrorTypes.InvalidValue,
                                             FieldTypes.UNSPECIFIED,
                                             t.ParentToolID.ToString(),
                                             "Tool cannot be a kit child")));
            errors.AddRange(tools.Where(t => t.PocketID.HasValue)
                                 .Select(t => new ValidationError(
                                             t.ID,
                                             ValidationErrorTypes.InvalidValue,
                                             FieldTypes.UNSPECIFIED,
                                             t.PocketID.ToString(),
                                             "Tool cannot have a pocket")));
            var compartmentGetter = new WcfCompartmentGetter(dbConnection);
            var compartments = compartmentGetter.FilterByDeviceLocation(targetDeviceLocationId);
            // The key for each tool is the first compartment on the target device holding that
            // tool, or null. Null groups are dropped, so only tools sitting in a compartment there
            // get an error, shown as "D:device/#:number".
            errors.AddRange(
                tools.GroupBy(t => compartments.FirstOrDefault(c => c.ToolID == t.ID))
                     .Where(x => x.Key != null)
                     .SelectMany(
                         x => x.Select(
                             t => new ValidationError(
                                 t.ID,
                                 ValidationErrorTypes.InvalidValue,
                                 FieldTypes.COMPARTMENT_NUMBER,
                                 $"D:{targetDeviceLocationId}/#:{x.Key.CompartmentNumber}",
                                 "Tool cannot be assigned to a compartment"))));
            errors.AddRange(
                update.ToolIds.Where(id => id == targetDevice?.ToolId)
                      .Select(
                          id => new ValidationError(
                              id,
                              ValidationErrorTypes.InvalidValue,
                              FieldTypes.UNSPECIFIED,
                              targetDevice.SerialNumber,
                              "Cannot modify the 'device tool'")));

            // issuedToolIds is non-null here, because this flag was part of the condition that
            // loaded it.
            if (!update.AllowIssuedChild)
            {
                
                foreach (var toolId in update.ToolIds)
                {
                    var kitTools = parentChildGetter.FilterByParentId(toolId);
                    // A kit is rejected if any of its current children appear among the issued
                    // tools. Each kit gives at most one error, however many children overlap.
                    var overlappingTools = kitTools.Select(k => k.ChildId.Value).Intersect(issuedToolIds);
                    if (overlappingTools.Count() != 0)
                    {
                        errors.Add(new ValidationError(
                                       toolId,
                                       ValidationErrorTypes.InvalidValue,
                                       FieldTypes.UNSPECIFIED,
                                       string.Empty,
                                       "Kit must not have issued children prior to transfer to specified device"));
                    }
                }
            }

            if (update.IsReleasing)
            {
                var location = locationGetter.GetByPrimaryKey(update.AdminLocationId);
                // A missing location gives a null type, which never equals Administration, so a
                // missing and a wrong location produce the same error.
                if (LocationTypes.Administration != location?.LocationType)
                {
                    errors.Add(new ValidationError(update.ToolIds.First(), ValidationErrorTypes.InvalidValue, FieldTypes.UNSPECIFIED, update.AdminLocationId.ToString(), "Admin location not found or not an org location"));
                }
                errors.AddRange(
                    update.ToolIds.Select(id => new { toolId = id, tool = tools.FirstOrDefault(t => t.ID == id) })
                          .Where(x => x.tool?.DeviceLocationID != targetDeviceLocationId)
                          .Select(
                              x => new ValidationError(
                                  x.toolId,
                                  ValidationErrorTypes.InvalidValue,
                                  FieldTypes.UNSPECIFIED,
                                  targetDeviceLocationId.ToString(),
                                  "Tool controlled by different device")));

                errors.AddRange(
                    tools.Where(t => masterTools.FirstOrDefault(mt => mt.Id == t.MasterToolID && !mt.IssueBehavior.IsDurable()) != null).Select(
                        t => new ValidationError(
                            t.ID,
                            ValidationErrorTypes.InvalidValue,
                            FieldTypes.UNSPECIFIED,
                            targetDeviceLocationId.ToString(),
                            "Cannot transfer consumables")));

                if (!update.AllowIssue)
                {
                    // Without AllowIssue, every requested ID must already be on the issued list.
                    errors.AddRange(update.ToolIds.Where(id => !issuedToolIds.Contains(id)).Select(id => new ValidationError(id, ValidationErrorTypes.InvalidValue, FieldTypes.UNSPECIFIED, string.Empty, "Tool must already be issued when transferring from this interface")));
                }
            }
            else
            {
                // A tool that is not found uses the key -1 for its location lookup. Only active
                // locations whose type is not Administration raise the error. A null or
                // deactivated location makes Deactivated == false false, so it passes.
                errors.AddRange(
                    update.ToolIds.Select(id => new { toolId = id, loc = locationGetter.GetByPrimaryKey(tools.FirstOrDefault(t => t.ID == id)?.DeviceLocationID ?? -1) })
                          .Where(org => org.loc?.Deactivated == false && org.loc?.LocationType != LocationTypes.Administration)
                          .Select(
                              org => new ValidationError(
                                  org.toolId,
                                  ValidationErrorTypes.InvalidValue,
                                  FieldTypes.UNSPECIFIED,
                                  org.loc?.Id.ToString(),
                                  "Cannot request tool from non-admin location")));
            }
            return errors;
        }
    }
}
