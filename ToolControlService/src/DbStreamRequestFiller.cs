/*
 * Answers a database stream request by switching on request.DataType, building a fresh getter, Db
 * or file manager object over the caller's connection for that kind, and returning its result as
 * an object. Many kinds read DataKey: when it is set, it is cast to int and used to filter; when
 * it is null, every record is read. Some kinds read extra filter fields from request subtypes
 * instead, such as the customization, employee update, tool quantity monitor and tool display
 * requests. HandleGenericRequest is the shared key-or-all path for PersonalTool, ToolDisplay and
 * ToolProcessHistory. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Common;
using Database.Getters;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using ToolControlService.FileManagement;

namespace ToolControlService
{
    /// <summary>
    /// Maps a stream request's DataType to the getter that reads it, returning the result as object
    /// so one WCF operation can serve every data kind.
    /// </summary>
    public static class DbStreamRequestFiller
    {
        /// <summary>
        /// For most kinds a non-null DataKey narrows the result to one id, and a null DataKey
        /// returns every record; the kinds that need a device id throw instead.
        /// </summary>
        public static object FillRequest(WcfDbStreamRequest request, DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
        {
            // Passed to the Db classes that take this flag; its value is never changed in this
            // method.
            var isSourceOfFileUpdateOverride = true;
            // Every case either returns or throws, so no code runs after the switch. Nothing in
            // this method opens or closes dbConnection; the caller owns it.
            switch (request.DataType)
            {
                // Uses neither the connection nor the cache and returns a constant string.
                case DbStreamDataTypes.HelloWorld:
                    return "Hello world";
                // The braces scope this getter variable to the case, so the
                // Customization_EmployeeRelation, Location and Customization_LocationRelation
                // cases can declare their own getter with the same name.
                case DbStreamDataTypes.AssignedTools:
                    {
                        var getter = new AssignedToolsGetter(dbConnection);
                        if (request.DataKey != null)
                        {
                            // DataKey is cast to int here and in most other cases, so a key
                            // outside the int range fails the cast.
                            return getter.FilterByToolDeviceLocationId((int) request.DataKey);
                        }
                        // With no key, assigned tools are returned for every tool device location.
                        return getter.GetAll();
                    }
                case DbStreamDataTypes.AuditType:
                    return new WcfAuditTypeGetter(dbConnection).GetAll();
                // The Db classes read everything through GetListOfAll, while the getters use
                // GetAll; either result is returned unchanged as object.
                case DbStreamDataTypes.AuditTypesLocations:
                    return new AuditTypesLocationsDb(dbConnection).GetListOfAll();
                case DbStreamDataTypes.AuditTypesMaintenanceTypes:
                    return new AuditTypesMaintenanceTypesDb(dbConnection).GetListOfAll();
                case DbStreamDataTypes.AuditTypesStatusTypes:
                    return new AuditTypesStatusTypesDb(dbConnection).GetListOfAll();
                case DbStreamDataTypes.Automation:
                    return new WcfAutomationGetter(dbConnection).GetAll();
                // Unlike AssignedTools, this case has no braces and builds a new getter in each
                // branch. Here the key is read as a location id.
                case DbStreamDataTypes.Battery:
                    if (request.DataKey != null)
                    {
                        return new WcfBatteryGetter(dbConnection).FilterByLocationId((int) request.DataKey);
                    }
                    return new WcfBatteryGetter(dbConnection).GetAll();
                // This kind and the similar one-line cases below ignore DataKey and always return
                // the full set.
                case DbStreamDataTypes.Category:
                    return new WcfCategoryGetter(dbConnection).GetAll();
                case DbStreamDataTypes.CategoryMasterTools:
                    return new CategoryMasterToolsDb(dbConnection).GetListOfAll();
                case DbStreamDataTypes.Certification:
                    return new WcfCertificationGetter(dbConnection).GetAll();
                // Here the key is read as a device location, not as a compartment id.
                case DbStreamDataTypes.Compartment:
                    if (request.DataKey != null)
                    {
                        return new WcfCompartmentGetter(dbConnection).FilterByDeviceLocation((int) request.DataKey);
                    }
                    return new WcfCompartmentGetter(dbConnection).GetAll();
                case DbStreamDataTypes.Config:
                    return new WcfConfigGetter(dbConnection).GetAll();
                case DbStreamDataTypes.Customization:
                    // Only the subtype carries these ids; they are checked in order, so when
                    // several are set the employee id wins over the location id, and that one over
                    // the customization id.
                    if (request is WcfCustomizationStreamRequest getRequest)
                    {
                        // Example: with EmployeeId 5 and LocationId 9 set, only
                        // FilterByDefaultForEmployeeId(5) runs, and the location id is ignored.
                        if (getRequest.EmployeeId != null)
                        {
                            return new WcfCustomizationGetter(dbConnection).FilterByDefaultForEmployeeId((int) getRequest.EmployeeId);
                        }
                        if (getRequest.LocationId != null)
                        {
                            return new WcfCustomizationGetter(dbConnection).FilterByDefaultForLocationId((int)getRequest.LocationId);
                        }
                        // There is no null check here, unlike the MasterToolData case, so the list
                        // holds whatever GetByPrimaryKey returns for that id.
                        if (getRequest.CustomizationId != null)
                        {
                            // Wrapped in a list so callers get the same shape as from GetAll.
                            return new List<WcfCustomization>
                            {
                                new WcfCustomizationGetter(dbConnection).GetByPrimaryKey((int) getRequest.CustomizationId)
                            };
                        }
                    }
                    // Reached both by a plain request and by a customization request with every id
                    // null.
                    return new WcfCustomizationGetter(dbConnection).GetAll();
                case DbStreamDataTypes.CustomText:
                    return new WcfCustomTextGetter(dbConnection).GetAll();
                case DbStreamDataTypes.DefaultTool:
                    return new WcfDefaultToolGetter(dbConnection).GetAll();
                // The key is a device location id, and the data is read through a file manager
                // rather than a getter.
                case DbStreamDataTypes.DeviceParameters:
                    if (request.DataKey != null)
                    {
                        return new DeviceParametersFileMgr(dbConnection).GetAllForDevice((int) request.DataKey);
                    }
                    // Device parameters are read only for one device location, so a missing key
                    // fails the request instead of reading every device.
                    throw new ToolControlException(new ConditionInfo(
                            ConditionCodes.UnknownGenericError,
                            ConditionLocations.AppSupportOperation,
                            $"Device Location ID must be specified. Type = {request.DataType}"), null);
                // Every device is returned; a DataKey sent with this kind has no effect.
                case DbStreamDataTypes.Device:
                    return new WcfDeviceGetter(dbConnection).GetAll();
                // Follows the same rule as DeviceParameters: a device location key is required,
                // and without one the request throws.
                case DbStreamDataTypes.DrawerData:
                    if (request.DataKey != null)
                    {
                        return new DrawerDataFileMgr(dbConnection).GetAllForDevice((int) request.DataKey);
                    }
                    // The message includes DataType, so the caller can tell which of the three
                    // device-only kinds rejected the request.
                    throw new ToolControlException(new ConditionInfo(
                            ConditionCodes.UnknownGenericError,
                            ConditionLocations.AppSupportOperation,
                            $"Device Location ID must be specified. Type = {request.DataType}"), null);
                case DbStreamDataTypes.EmployeeCertifications:
                    return new EmployeeCertificationsGetter(dbConnection).GetAll();
                // The override flag, which is always true here, is passed to EmployeeDb, and every
                // employee is returned.
                case DbStreamDataTypes.Employee:
                    return new EmployeeDb(dbConnection, isSourceOfFileUpdateOverride).GetListOfAll();
                case DbStreamDataTypes.Customization_EmployeeRelation:
                    {
                        var getter = new WcfCustomizationRelation_Employee_Getter(dbConnection);
                        // A non-null DataKey filters by owner, which is the employee side of the
                        // relation.
                        if (request.DataKey != null)
                        {
                            // Unlike the other cases, DataKey.Value is passed without an int cast,
                            // so FilterByOwnerId receives DataKey in its own type.
                            return getter.FilterByOwnerId(request.DataKey.Value);
                        }
                        return getter.GetAll();
                    }
                case DbStreamDataTypes.EmployeePin:
                    return new WcfEmployeePinGetter(dbConnection).GetAll();
                case DbStreamDataTypes.EmployeeTokens:
                    return new EmployeeTokensDb(dbConnection).GetListOfAll();
                case DbStreamDataTypes.EmployeesGroups:
                    return new EmployeesGroupsDb(dbConnection).GetListOfAll();
                case DbStreamDataTypes.EmployeeLocationProfiles:
                    return new EmployeeLocationProfilesDb(dbConnection).GetListOfAll();
                case DbStreamDataTypes.EmployeeUpdates:
                    // The list starts empty and gets at most one element from the branches below.
                    var employeeUpdates = new List<WcfEmployeeUpdate>() ;
                    // A non-blank badge takes priority over DataKey; with neither, or with a badge
                    // that matches no employee, an empty list is returned rather than a fault.
                    if (request is WcfEmployeeUpdateStreamRequest updateRequest 
                        && !string.IsNullOrWhiteSpace(updateRequest.Badge))
                    {
                        // EmployeeDb is built with a literal true here, which is the same value as
                        // isSourceOfFileUpdateOverride.
                        var employee = new EmployeeDb(dbConnection, true).GetByBadge(updateRequest.Badge);
                        if (employee != null)
                        {
                            // The matching employee's Id is used as the update's primary key.
                            // Whatever GetByPrimaryKey returns is added to the list without a null
                            // check.
                            employeeUpdates.Add(new WcfEmployeeUpdateGetter(dbConnection).GetByPrimaryKey(employee.Id));
                        }
                    }
                    else if (request.DataKey != null)
                    {
                        // Reached only when the request carries no usable badge. DataKey is then
                        // read as the employee update's primary key.
                        employeeUpdates.Add(new WcfEmployeeUpdateGetter(dbConnection).GetByPrimaryKey((int)request.DataKey));
                    }

                    return employeeUpdates;
                // DataKey is not consulted for this kind.
                case DbStreamDataTypes.EventLog:
                    // The filter comes from request.EventData, not from DataKey.
                    return new EventLogDb(dbConnection, isSourceOfFileUpdateOverride).GetDisplayByEventStreamRequest(request.EventData);
                case DbStreamDataTypes.Group:
                    return new WcfGroupGetter(dbConnection).GetAll();
                case DbStreamDataTypes.GroupsLocationsProfiles:
                    return new GroupsLocationsProfilesDb(dbConnection).GetListOfAll();
                // The key selects issued tools for one device; without a key, every issued tool is
                // returned.
                case DbStreamDataTypes.IssuedTool:
                    if (request.DataKey != null)
                    {
                        return new IssuedToolDb(dbConnection).GetListOfAllForDevice((int)request.DataKey);
                    }
                    return new IssuedToolDb(dbConnection).GetListOfAll();
                case DbStreamDataTypes.IssueRule:
                    return new WcfIssueRuleGetter(dbConnection).GetAll();
                case DbStreamDataTypes.LocalFileServer:
                    return new WcfLocalFileServerGetter(dbConnection).GetAll();
                case DbStreamDataTypes.LocationGeneric:
                    // The null argument is passed straight through to GetListOfAll.
                    return new LocationGenericDb(dbConnection, isSourceOfFileUpdateOverride).GetListOfAll(null);
                // Unlike most keyed cases, a key does not select matching records. It returns
                // locations that are not descendants of that location id.
                case DbStreamDataTypes.Location:
                    {
                        var getter = new WcfLocationGetter(dbConnection);
                        if (request.DataKey != null)
                        {
                            // The true argument is passed through to the getter as is.
                            return getter.FilterByNotDescendantOfLocationId((int) request.DataKey, true);
                        }
                        return getter.GetAll();
                    }
                case DbStreamDataTypes.LocationsContacts:
                    return new LocationsContactsDb(dbConnection).GetListOfAll();
                case DbStreamDataTypes.Customization_LocationRelation:
                    {
                        var getter = new WcfCustomizationRelation_Location_Getter(dbConnection);
                        if (request.DataKey != null)
                        {
                            // A non-null DataKey filters by that location id.
                            return getter.FilterByOwnerId((int) request.DataKey);
                        }
                        return getter.GetAll();
                    }
                case DbStreamDataTypes.LocationsFavorites:
                    return new WcfLocationsFavoritesGetter(dbConnection).GetAll();
                case DbStreamDataTypes.LocationTree:
                    // Returns the complete link list of the location tree; DataKey is not
                    // consulted.
                    return new LocationTreeDb(dbConnection).GetCompleteLinkList();
                case DbStreamDataTypes.LocationTemplate:
                    // LocationTemplate and LocationTemplateLinks use the same Db class. This kind
                    // returns only the templates, and the next kind returns only the links.
                    return new LocationTemplateDb(dbConnection, isSourceOfFileUpdateOverride).GetListOfAllTemplatesOnly();
                case DbStreamDataTypes.LocationTemplateLinks:
                    return new LocationTemplateDb(dbConnection, isSourceOfFileUpdateOverride).GetListOfAllLinksOnly();
                case DbStreamDataTypes.MaintenanceType:
                    return new WcfMaintenanceTypeGetter(dbConnection).GetAll();
                case DbStreamDataTypes.MasterMaintenance:
                    return new MasterMaintenanceDb(dbConnection, isSourceOfFileUpdateOverride).GetListOfAll();
                case DbStreamDataTypes.MasterTool:
                    // This is one of only two kinds that use udfCache; the other is ToolDisplay.
                    return new WcfMasterToolGetter(dbConnection, udfCache).GetAll();
                case DbStreamDataTypes.MasterToolsCertifications:
                    return new MasterTools_CertificationsGetter(dbConnection).GetAll();
                // Example: DataKey 12 with a matching record gives a one-element list, and DataKey
                // 12 with no record gives an empty list. Either way the caller receives a list.
                case DbStreamDataTypes.MasterToolData:
                    if (request.DataKey != null)
                    {
                        // No record yields an empty list, not a fault, unlike
                        // HandleGenericRequest.
                        var data = new WcfMasterToolDataGetter(dbConnection).GetByPrimaryKey((int)request.DataKey);
                        if (data == null)
                        {
	                        return new List<WcfMasterToolData>(0);
                        }
						return new List<WcfMasterToolData> { data };
					}
                    return new WcfMasterToolDataGetter(dbConnection).GetAll();
                case DbStreamDataTypes.MasterToolParentChild:
                    return new WcfMasterToolParentChildGetter(dbConnection).GetAll();
                case DbStreamDataTypes.Notifications:
                   return new NotificationsDb(dbConnection, isSourceOfFileUpdateOverride).GetListOfAll();
                // The key is read as a location id, as in the Battery and Roi cases.
                case DbStreamDataTypes.Pallet:
                   if (request.DataKey != null)
                   {
	                   return new WcfPalletGetter(dbConnection).FilterByLocationId((int)request.DataKey);
                   }
                   return new WcfPalletGetter(dbConnection).GetAll();
                case DbStreamDataTypes.ServiceParameters:
                    // Service parameters are read through their own method and take no key.
                    return new ServiceParametersDb(dbConnection).GetServiceParameters();
                // Here the key is read as a device location, as in the Compartment case.
                case DbStreamDataTypes.Pocket:
                    if (request.DataKey != null)
                    {
                        return new WcfPocketGetter(dbConnection).FilterByDeviceLocation((int)request.DataKey);
                    }
                    return new WcfPocketGetter(dbConnection).GetAll();
                // Requires a device location key, like DeviceParameters and DrawerData. This file
                // manager also receives the override flag.
                case DbStreamDataTypes.PocketSignature:
                    if (request.DataKey != null)
                    {
                        return new PocketSignatureFileMgr(dbConnection, isSourceOfFileUpdateOverride).GetAllForDevice((int) request.DataKey);
                    }
                    throw new ToolControlException(new ConditionInfo(
                            ConditionCodes.UnknownGenericError,
                            ConditionLocations.AppSupportOperation,
                            $"Device Location ID must be specified. Type = {request.DataType}"), null);
                case DbStreamDataTypes.ActiveProfile:
                    // Only active profiles are returned; DataKey is not consulted.
                    return new WcfProfileGetter(dbConnection).FilterByActive();
                case DbStreamDataTypes.PermissionsBestowal:
                   return new ProfilesGrantingDb(dbConnection).GetProfilesGrantingList();
                case DbStreamDataTypes.Report:
                    return new WcfReportGetter(dbConnection).GetAll();
                case DbStreamDataTypes.Roi:
                    if (request.DataKey != null)
                    {
                        return new WcfRoiGetter(dbConnection).FilterByLocationId((int) request.DataKey);
                    }
                    return new WcfRoiGetter(dbConnection).GetAll();
                case DbStreamDataTypes.ScheduledReport:
                    return new WcfScheduledReportGetter(dbConnection).GetAll();
                case DbStreamDataTypes.Shift:
                    return new WcfShiftGetter(dbConnection).GetAll();
                case DbStreamDataTypes.StatusType:
                    return new WcfStatusTypeGetter(dbConnection).GetAll();
                // The key is read as a device location id.
                case DbStreamDataTypes.ToolMaintenance:
                    if (request.DataKey != null)
                    {
                        return new WcfToolMaintenanceGetter(dbConnection).FilterByDeviceLocationId((int) request.DataKey);
                    }
                    return new WcfToolMaintenanceGetter(dbConnection).GetAll();
                case DbStreamDataTypes.Tool:
                    if (request.DataKey != null)
                    {
                        // The extra true argument is passed to the getter as is, as in the
                        // Location case.
                        return new WcfToolGetter(dbConnection).FilterByDeviceLocationId((int)request.DataKey, true);
                    }
                    return new WcfToolGetter(dbConnection).GetAll();
                // The key is read as a device location id, as in the ToolMaintenance case.
                case DbStreamDataTypes.ToolsParentChild:
                    if (request.DataKey != null)
                    {
                        return new WcfToolsParentChildGetter(dbConnection).FilterByDeviceLocationId((int)request.DataKey);
                    }
                    return new WcfToolsParentChildGetter(dbConnection).GetAll();
                // DataKey is ignored for this kind; the location and master tool filters come from
                // the subtype's own fields.
                case DbStreamDataTypes.ToolQuantityMonitor:
                    {
                        // A direct cast, so a request of this kind that is not a
                        // WcfDbToolQuantityMonitorStreamRequest throws InvalidCastException, which
                        // the wrapper reports as a general fault.
                        var dbToolQtyMonitorRequest = (WcfDbToolQuantityMonitorStreamRequest)request;
                        // Both subtype values are passed unchanged to the Db call.
                        return new ToolQuantityMonitorsDb(dbConnection).GetListOfAllForLocation(dbToolQtyMonitorRequest.LocationId, dbToolQtyMonitorRequest.MasterToolId);
                    }
                // The key is read as a tool device location id, as in the AssignedTools case.
                case DbStreamDataTypes.ToolStatus:
                    if (request.DataKey != null)
                    {
                        return new WcfToolStatusGetter(dbConnection).FilterByToolDeviceLocationId((int) request.DataKey);
                    }
                    return new WcfToolStatusGetter(dbConnection).GetAll();
                // Every tracking bag is returned; the key is not consulted.
                case DbStreamDataTypes.TrackingBag:
                    return new WcfTrackingBagGetter(dbConnection).GetAll();
                case DbStreamDataTypes.Unit:
                    return new WcfUnitGetter(dbConnection).GetAll();
                case DbStreamDataTypes.UserDefinedField:
                    return new WcfUserDefinedFieldGetter(dbConnection).GetAll();
                case DbStreamDataTypes.Verification:
                    return new WcfVerificationGetter(dbConnection).GetAll();
                case DbStreamDataTypes.PersonalTool:
                    // Through HandleGenericRequest, a key gives a single item rather than a list,
                    // and a missing record throws GetNoRecord.
                    return HandleGenericRequest(new WcfPersonalToolGetter(dbConnection), request);
                case DbStreamDataTypes.ToolDisplay:
                    // This getter is shared by the two subtype cases below. The generic case
                    // builds its own new getter.
                    var display = new WcfToolDisplayGetter(dbConnection, udfCache);
                    // The subtype cases must come before the WcfDbStreamRequest case, because
                    // every request matches that one.
                    switch (request)
                    {
                        // Tools issued to the employee in FilterByEmployeeId are read here before
                        // the static filter narrows them.
                        case WcfToolDisplay_IssuedToolLockOut_StreamRequest toolLockOutRequest:
                            // Tools issued to the employee are read first, then narrowed by the
                            // request type's static filter.
                            return WcfToolDisplay_IssuedToolLockOut_StreamRequest.FilterByToolboxTools(display.FilterByIssuedToEmployee(toolLockOutRequest.FilterByEmployeeId));
                        // Example: with FilterByEmployeeId 4 and RequestingEmployeeId 4, the plain
                        // filter runs. With 4 and 9, the permission variant runs, receiving both
                        // ids and the combined permission flags.
                        case WcfToolDisplay_DropOffCandidate_StreamRequest candidateDropoffRequest:
                            // A caller looking at their own tools skips the permission check;
                            // looking at another employee's tools needs one of the two
                            // permissions.
                            return candidateDropoffRequest.FilterByEmployeeId == candidateDropoffRequest.RequestingEmployeeId
                                ? display.FilterByIssuedToEmployeeAndDropOffCandidate(candidateDropoffRequest.FilterByEmployeeId)
                                : display.FilterByIssuedToEmployeeAndDropOffCandidateAndPermission(
                                    candidateDropoffRequest.FilterByEmployeeId, 
                                    candidateDropoffRequest.RequestingEmployeeId, 
                                    Permissions.ToolViewDetailed | Permissions.EmployeeSelfViewTools);
                        // With a key, HandleGenericRequest returns one tool display item, or
                        // throws GetNoRecord when there is none.
                        case WcfDbStreamRequest dbRequest:
                            // Without a key, the tool display refuses GetAll, because that read
                            // could be long.
                            return request.DataKey != null
                                ? HandleGenericRequest(new WcfToolDisplayGetter(dbConnection, udfCache), request)
                                : throw new NotSupportedException("Potentially long GetAll prohibited");
                        // Reached only when request is null, since every other request matches the
                        // case above.
                        default:
                            // Throws without a message, unlike the GetAll refusal above.
                            throw new NotSupportedException();
                    }
                case DbStreamDataTypes.ToolProcessHistory:
                    // Follows the same single-item-or-all path as PersonalTool.
                    return HandleGenericRequest(new WcfToolProcessHistoryGetter(dbConnection), request);
                case DbStreamDataTypes.WorkOrderPullWhiteList:
                   // Every whitelist entry is returned; the key is not consulted.
                   return new WorkOrderWhiteListGetter(dbConnection).GetAll();
                default:
                    // A DataType with no case here fails loudly, so a new enum value needs a case
                    // added.
                    throw new NotImplementedException($"{nameof(request.DataType)} type {request.DataType} not implemented");
            }
        }
        
        /// <summary>
        /// With a key, returns one item or throws GetNoRecord when nothing is found; without a key,
        /// returns every record.
        /// </summary>
        private static object HandleGenericRequest<T_ITEM>(AbstractGetter<T_ITEM> getter, WcfDbStreamRequest request) where T_ITEM : class
        {
            // The class constraint on T_ITEM lets the null test below apply to any getter's item
            // type.
            if (request.DataKey != null)
            {
                // DataKey is cast to int, so a key outside the int range fails the cast before the
                // read.
                var item = getter.GetByPrimaryKey((int) request.DataKey);
                if (item == null)
                {
                    // This condition carries only a code and a location, with no message text,
                    // unlike the device id errors in FillRequest.
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.GetNoRecord, ConditionLocations.DbStream), null);
                }
                // A single item is returned, not a list, so callers receive an item when a key is
                // given and a collection when it is not.
                return item;
            }
            // Without a key, the getter's full GetAll result is returned unchanged.
            return getter.GetAll();
        }
    }
}
