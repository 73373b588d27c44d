/*
 * Validates a batch of tool-change updates against the current database state and returns every
 * problem found as a list of ValidationError rather than throwing. Each update is checked in turn
 * for existence, deactivation rules, compartment assignment, quantity limits, kit membership,
 * employee assignment and tool statuses. Compartments for the first target device are loaded once
 * into a shared list that later updates both read and modify, so a compartment claimed earlier in
 * the batch counts as taken for later updates. Creating a placeholder compartment sets a flag that
 * triggers a final device-type and overlap check after the loop.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

using Common;

using Database.Getters;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfToolChangeUpdateValidator
    {
        public static List<ValidationError> Validate(this IEnumerable<WcfToolChangeUpdate> updates, DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
        {
            // Quantity checks compare against this value: with 1, a magazine accepts only 0 or 1,
            // q % 1 flags fractional amounts such as 2.5, and any other whole quantity is refused
            // for durables.
            int knownAsk = 1;

            var errors = new List<ValidationError>();

            var toolGetter = new WcfToolGetter(dbConnection, null, null);
            var compartmentGetter = new WcfCompartmentGetter(dbConnection, null, null);
            // State shared across the whole batch: the compartment list, its location id and the
            // target device are fetched for the first update that needs them and reused for all
            // later ones, and added records whether any placeholder compartment was created.
            bool added = false;
            List<WcfCompartment> compartments = null;
            int? targetDeviceLocationIdForCompartments = null;
            WcfLocation targetDevice = null;

            foreach(var u in updates)
            {
                // Normalize strings before any of the checks below read them.
                u.NewToolMasterInfo?.CleanUpStringProperties();
                u.ToolChange?.CleanUpStringProperties();

                var oldTool = toolGetter.GetByPrimaryKey(u.Id);
                var issueBehavior = (u.NewToolMasterInfo as WcfDefaultTool)?.IssueBehavior;

                // Lazily resolves the issue behavior. It comes from the new master info when that
                // is a WcfDefaultTool; otherwise it is loaded from the master tool of the change
                // or, failing that, of the stored tool. It is then cached in the captured
                // variable, so later calls for this update skip the query.
                IssueBehavior GetIssueBehavior()
                {
                    if (issueBehavior == null)
                    {
                        issueBehavior = new WcfMasterToolGetter(dbConnection, udfCache, null, null).GetByPrimaryKey(u.ToolChange?.MasterToolID ?? oldTool.MasterToolID).IssueBehavior;
                    }
                    return issueBehavior.Value;
                }

                // With no stored tool and nothing to create it from, the update is reported as not
                // found and the rest of its checks are skipped.
                if (oldTool == null
                    && u.NewToolMasterInfo == null
                    && u.ToolChange == null)
                {
                    if (u.Id < 100000)
                    {
                        Log.Write(Log.Type.INFO, $"Local range tool id {u.Id} not found in database.  It's probably been sync'd to standard range by a service update");
                    }
                    else
                    {
                        Log.Write("Attempt to update a tool not in the device database. It's probably a phantom tool that will sort itself out shortly.");
                    }
                    errors.Add(new ValidationError(u.Id,
                    ValidationErrorTypes.ToolChangeUpdateDataNotFound, FieldTypes.ToolID, string.Empty, null));
                    continue;
                }

                // Creating a new tool: consumables cannot get a new instance, and a new id must be
                // either -1 or not below 100000.
                if (oldTool == null)
                {
                    if (GetIssueBehavior() == IssueBehavior.Consumable)
                    {
                        errors.Add(new ValidationError(u.Id, ValidationErrorTypes.ToolChangeUpdateData, FieldTypes.Issued,
                        GetIssueBehavior().ToString(), "Cannot create new instance"));
                    }

                    if (u.Id != -1 && u.Id < 100000)
                    {
                        errors.Add(new ValidationError(u.Id, ValidationErrorTypes.UnexpectedData, FieldTypes.ToolID,
                        $"{u.Id}", "New id in local range"));
                    }
                }

                // Once deactivated, a tool may only be touched by a change that explicitly
                // reactivates it; a missing ToolChange counts as staying deactivated.
                if (oldTool?.Deactivated ?? false)
                {
                    if (u.ToolChange?.Deactivated ?? true)
                    {
                        errors.Add(new ValidationError(u.Id, ValidationErrorTypes.ToolChangeUpdateData, FieldTypes.Deactivated,
                            string.Empty, "Cannot update deactivated tool."));
                    }
                }

                // Deactivated state comes from the change if present, else from the stored tool.
                // The error fires when the change sets a pocket, or when an active tool that has a
                // pocket is being deactivated with no pocket update, since it would keep that
                // pocket.
                if ((u.ToolChange?.Deactivated ?? oldTool?.Deactivated) == true &&
                    (u.ToolChange?.PocketID != null || (u.PocketIdUpdate == null && oldTool != null && oldTool.Deactivated == false && oldTool.PocketID != null)))
                {
                    errors.Add(new ValidationError(u.Id, ValidationErrorTypes.ToolChangeUpdateData, FieldTypes.ToolPocket,
                        $"{u.ToolChange.PocketID}", "Deactivated tool cannot be in a pocket."));
                }

                if ((u.ToolChange?.Deactivated ?? oldTool?.Deactivated) == true &&
                    u.CompartmentNumberUpdate != null)
                {
                    errors.Add(new ValidationError(u.Id, ValidationErrorTypes.ToolChangeUpdateData, FieldTypes.ToolCompartment,
                        $"#:{u.CompartmentNumberUpdate}", "Deactivated tool cannot be in a compartment."));
                }
                else if ((u.ToolChange?.Deactivated ?? false) == true &&
                        oldTool?.Deactivated == false)
                {
                    // Deactivating an active tool with no compartment update: if it still occupies
                    // a compartment, the deactivation is refused.
                    var tl = compartmentGetter.GetByToolId(u.Id);
                    if(tl != null)
                        errors.Add(new ValidationError(u.Id, ValidationErrorTypes.ToolChangeUpdateData, FieldTypes.ToolCompartment,
                        $"D:{tl.LocationID}/#:{tl.CompartmentNumber}", "Deactivated tool cannot be in a compartment."));
                }
                else if (u.CompartmentNumberUpdate != null)
                {
                    // Loaded for the device of the first update that reaches here; later updates
                    // reuse this list and location id even if their device differs.
                    if(compartments == null)
                    {
                        compartments = compartmentGetter.FilterByDeviceLocation(u.ToolChange?.DeviceLocationID ?? oldTool.DeviceLocationID);
                    }
                    if (targetDeviceLocationIdForCompartments == null)
                        targetDeviceLocationIdForCompartments = u.ToolChange?.DeviceLocationID ?? oldTool.DeviceLocationID;

                    var found = compartments.FirstOrDefault(c => c.CompartmentNumber == u.CompartmentNumberUpdate);
                    // A missing non-FlexHub compartment is added as a placeholder with ID -1 and
                    // flagged through added so the end-of-batch checks run; a missing FlexHub
                    // number stays null and is reported as not configured.
                    if (found == null && WcfCompartment.IsCompartmentNumberFlexHub(u.CompartmentNumberUpdate.Value) == false)
                    {
                        added = true;
                        // might not be in the database - either because device just starting up or nondb config
                        found = new WcfCompartment(-1, targetDeviceLocationIdForCompartments.Value, CompartmentTypes.Undefined, u.CompartmentNumberUpdate.Value, null);
                        compartments.Add(found);
                    }

                    if (found == null)
                    {
                        errors.Add(new ValidationError(u.Id, ValidationErrorTypes.ToolChangeUpdateDataNotFound, FieldTypes.ToolCompartment, $"D:{targetDeviceLocationIdForCompartments}/#:{u.CompartmentNumberUpdate}",
                            "Compartment not configured on target device"));
                    }
                    else if (found.ToolID != null && found.ToolID != u.Id)
                    {
                        // Only a compartment held by a different tool is a mismatch; an empty
                        // compartment or one already holding this tool passes.
                        errors.Add(new ValidationError(u.Id, ValidationErrorTypes.FieldDataMismatch, FieldTypes.ToolCompartment, $"D:{targetDeviceLocationIdForCompartments}/#:{u.CompartmentNumberUpdate}",
                            $"Compartment configured for other tool. ToolID={found.ToolID}"));
                    }
                    else
                    {
                        // A tool may hold only one compartment, so any other compartment already
                        // linked to it in the shared list blocks the move.
                        var bad = compartments.FirstOrDefault(c => c.ToolID == u.Id && c.CompartmentNumber != u.CompartmentNumberUpdate);
                        if (bad != null)
                        {
                            errors.Add(new ValidationError(u.Id, ValidationErrorTypes.UnexpectedData, FieldTypes.ToolCompartment, $"D:{targetDeviceLocationIdForCompartments}/#:{u.CompartmentNumberUpdate}",
                                $"Tool already associated with compartment {bad.CompartmentNumber}"));
                        }
                        else
                        {
                            // Record the claim in the shared list so later updates in the batch
                            // see this compartment as taken, then validate the revised compartment
                            // on its own.
                            var revisedExisting = new WcfCompartment(found.ID, found.LocationID, found.Type, found.CompartmentNumber, u.Id);
                            compartments[compartments.IndexOf(found)] = revisedExisting;
                            var update = new WcfCompartmentUpdate(revisedExisting, false);
                            errors.AddRange(WcfCompartmentUpdateValidator.ValidateWithoutToolCheck(new List<WcfCompartmentUpdate> { update }));
                        }
                    }
                }


                // A direct quantity change takes precedence over the quantity carried in
                // ToolChange.
                var q = u.QuantityChange ?? u.ToolChange?.Quantity;
                
                if (q != null)
                {
                    // The device is fetched once per batch, from the same location id used for
                    // compartments.
                    if(targetDevice == null)
                    {
                        if (targetDeviceLocationIdForCompartments == null)
                            targetDeviceLocationIdForCompartments = u.ToolChange?.DeviceLocationID ?? oldTool.DeviceLocationID;

                        targetDevice = new WcfLocationGetter(dbConnection, null, null).GetByPrimaryKey(targetDeviceLocationIdForCompartments.Value);
                    }
                    // Magazine devices accept only 0 or 1. Elsewhere fractional quantities need a
                    // unit with AllowDecimals, and whole quantities other than knownAsk are
                    // refused for durable issue behaviors; for example q = 3 on a non-magazine
                    // passes the modulo test and fails only if the tool is durable.
                    if (targetDevice?.LocationType == LocationTypes.MAGAZINE)
                    {
                        if (q != 0 && q != knownAsk)
                        {
                            errors.Add(new ValidationError(u.Id, ValidationErrorTypes.ToolChangeUpdateData, FieldTypes.ToolQuantity,
                                q.ToString(), "This device only supports qty of 0 or 1"));
                        }
                    }
                    else if (q % knownAsk != 0)
                    {
                        var unit = new WcfUnitGetter(dbConnection, null, null).GetByMasterToolId(u.ToolChange?.MasterToolID ?? oldTool.MasterToolID, udfCache);
                        if (unit?.AllowDecimals != true)
                        {
                            errors.Add(new ValidationError(u.Id, ValidationErrorTypes.ToolChangeUpdateData, FieldTypes.ToolQuantity,
                                q.ToString(), "Non-integers are not allowed for this tool type"));
                        }
                    }
                    else if (q != knownAsk)
                    {
                        if (IssueBehaviorHelper.IsDurable(GetIssueBehavior()))
                            errors.Add(new ValidationError(u.Id, ValidationErrorTypes.ToolChangeUpdateData, FieldTypes.ToolQuantity,
                                q.ToString(), "Can not change quantity of a durable"));
                    }
                }

                if (u.KitTools != null)
                {
                    // Kit children are validated against the changed tool when given, otherwise
                    // against the stored one.
                    errors.AddRange(WcfToolsParentChildValidator.Validate(u.KitTools, u.ToolChange ?? oldTool, GetIssueBehavior(), dbConnection, udfCache));
                }
                if (u.ToolChange != null)
                {
                    // A kit member can be deactivated only when the same batch also updates its
                    // parent kit, either by leaving this tool out of the parent's KitTools or by
                    // deactivating the parent.
                    if (u.ToolChange.Deactivated)
                    {
                        int? parentToolID;
                        // The stored parent is preferred; the change's parent is used only when no
                        // stored tool exists, a case that is logged as unexpected.
                        if (oldTool != null)
                            parentToolID = oldTool.ParentToolID;
                        else
                        {
                            Log.Write(Log.Type.INFO, $"Unexpected case during deactivate: {u.LogInfo()}");
                            parentToolID = u.ToolChange.ParentToolID;
                        }
                        if (parentToolID != null)
                        {
                            var kit = updates.FirstOrDefault(x => x.Id == u.ToolChange.ParentToolID &&
                                ((x.KitTools != null && x.KitTools.Any(kt => kt.Id == u.ToolChange.ID) == false) ||
                                 x.ToolChange?.Deactivated == true));
                            if (kit == null)
                            {
                                errors.Add(new ValidationError(u.ToolChange.ID, ValidationErrorTypes.ToolChangeUpdateData, FieldTypes.Deactivated,
                                        u.ToolChange.ParentToolID.ToString(), GUIStrings.MemberOfKit??""));
                            }
                        }
                    }
                }

                // Employee assignment is refused for ids below 100000.
                if (u.Id < 100000 && u.AssignedEmployeeAdds?.Length > 0)
                {
                    errors.Add(new ValidationError(u.Id, ValidationErrorTypes.UnexpectedData, FieldTypes.ToolID,
                        $"{u.Id}", "toolid in local range does not support assigning to employee"));
                }

                // Only statuses being set are validated; entries marked as clearing are skipped.
                if (u.ToolStatusChanges?.Length > 0)
                    errors.AddRange(u.ToolStatusChanges.Where(tsc => !tsc.Clearing).SelectMany(tsc => WcfToolStatusValidator.Validate(tsc.ToolStatus)));
            }

            // Runs once after all updates if any placeholder compartment was created: only a
            // magazine device may gain compartments, and the whole shared list, minus FlexHub
            // numbers, is checked for overlaps.
            if (added)
            {
                if (targetDevice == null)
                {
                    targetDevice = new WcfLocationGetter(dbConnection, null, null).GetByPrimaryKey(targetDeviceLocationIdForCompartments.Value);
                }
                if (targetDevice == null ||
                    targetDevice.LocationType != LocationTypes.MAGAZINE)
                {
                    errors.Add(new ValidationError(targetDeviceLocationIdForCompartments.Value, ValidationErrorTypes.UnexpectedData, FieldTypes.ToolCompartment, "",
                        "Device does not support compartment creation"));
                }
                WcfCompartmentValidator.ValidateRotaryTambourNoOverlap(compartments.Where(c => !WcfCompartment.IsCompartmentNumberFlexHub(c.CompartmentNumber)).ToList(), errors);
            }


            return errors;
        }
    }
}
