/*
 * Exposes a tool's statuses through a token-authorized HTTP API, handing each request to
 * ApiControllerHelper with delegates. The first delegate loads the item through the connection the
 * helper supplies and reports the tool's home location. The second wraps the change in a
 * single-status WcfToolChangeUpdate and sends it through the admin mediator to the device updater
 * at the tool's device location. That device location is held in a local captured by both
 * delegates, so it has a real value only after the first delegate has set it. Delete, add and
 * update permissions are chosen per status type by offset from a base enum member.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Http;
using System.Web.Http;

using ToolControlService.CallbackUpdates;
using ToolControlService.Web_Service.Models;

using Database.Getters;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

using ToolControlOperations;



namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class ToolStatusesController : ApiController
    {
        [HttpGet]
        public HttpResponseMessage Get(int id)
        {
            // GetItem supplies both the item and the home location that the helper receives.
            return ApiControllerHelper.GetHelper<ApiToolStatus>(Request, Permissions.ViewToolStatuses, (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId), null);
        }

        /// <summary>
        /// Returns all of the tool's statuses as one ApiToolStatus, or null with locationId -1 when
        /// no tool has this id. The tool is loaded to confirm that it exists and to read its home
        /// location.
        /// </summary>
        public static ApiToolStatus GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            WcfTool tool = new WcfToolGetter(dbConnection).GetByPrimaryKey(id);
            if (tool == null)
            {
                locationId = -1;
                return null;
            }

            List<WcfToolStatus> toolStatuses = new WcfToolStatusGetter(dbConnection).FilterByToolIdOrIssuedToolLoggingId(id);
            locationId = tool.HomeLocationID;

            return new ApiToolStatus(toolStatuses, id);
        }

        [HttpDelete]
        public HttpResponseMessage Delete(int toolId, int statusId)
        {
            // Set inside the getter delegate and read by the update delegate. It stays -1 when the
            // status is not found.
            int deviceLocationId = -1;

            // The permission is an offset from DeleteToolStatuses_Driver. statusId 1 maps to that
            // member itself and statusId 3 to the member two places after it, so status ids and
            // the permission enum must stay in step.
            return ApiControllerHelper.DeleteHelper<WcfToolStatusUpdate>(
                Request,
                Permissions.DeleteToolStatuses_Driver + statusId - 1,
                delegate (DbConnection dbConnection, out int locationId)
                {
                    // A missing status gives a null item and locationId -1. The tool is looked up
                    // only after the status exists.
                    WcfToolStatus status = (new WcfToolStatusGetter(dbConnection)).GetByToolIdAndStatusId(toolId, statusId);
                    if (status is null)
                    {
                        locationId = -1;
                        return null;
                    }
                    else
                    {
                        WcfTool tool = new WcfToolGetter(dbConnection).GetByPrimaryKey(toolId);
                        locationId = tool.HomeLocationID;
                        deviceLocationId = tool.DeviceLocationID;
                        // Carries over the status's own EmployeeID. Delete passes true as the last
                        // argument, where Post and Patch pass false.
                        return new WcfToolStatusUpdate(status, status.EmployeeID, 0, true);
                    }
                },
                delegate (WcfToolStatusUpdate update, int locationId, int requesterId)
                {
                    // Apart from the tool id, only the status-update array is given and the other
                    // arguments are null, so the change carries just this one status.
                    WcfToolChangeUpdate toolChangeUpdate = new WcfToolChangeUpdate(
                        toolId,
                        null,
                        null,
                        new WcfToolStatusUpdate[] { update },
                        null,
                        null,
                        null,
                        null);
                    ToolChangeUpdateCallback callbackUpdate = new ToolChangeUpdateCallback(
                        new List<WcfToolChangeUpdate> { toolChangeUpdate },
                        requesterId,
                        new ToolControlSystem.EventLogInfo
                        {
                            DeviceLocationId = deviceLocationId
                        }
                    );
                    // Routes the change to the device updater for the tool's device location. The
                    // delegate returns null, so no item goes back to the helper.
                    SystemService.Mediator_AdminInterface.RequestDeviceUpdater(callbackUpdate, requesterId, deviceLocationId);
                    return null;
                }
            );
        }

        [HttpPost]
        public HttpResponseMessage Post(ModelWrapper<ApiToolStatusInstance> toolStatus)
        {
            int deviceLocationId = -1;
            Permissions permissions;
            try
            {
                // The permission comes from the id of the posted body's statustype relationship,
                // read dynamically. For example, id 2 gives AddToolStatuses_Driver + 1.
                permissions = Permissions.AddToolStatuses_Driver + (int)((dynamic)toolStatus.Data.RelationshipDictionary["statustype"]).data.id - 1;
            }
            catch
            {
                // Any failure to read that id, such as a missing relationship or a non-numeric id,
                // falls back to -1 cast to Permissions instead of throwing here.
                permissions = (Permissions)(-1);
            }

            return ApiControllerHelper.PostHelper<WcfToolStatusUpdate, ApiToolStatusInstance>(
                toolStatus,
                Request,
                permissions,
                delegate (DbConnection dbConnection, out int locationId)
                {
                    WcfToolStatus status = toolStatus.Data.UpdateObject;
                    // Status ids below 1 are rejected before the tool is read. Under the offset
                    // above, such an id would land below AddToolStatuses_Driver.
                    if (status.StatusID < 1)
                        throw new ToolControlException(new ConditionInfo(
                            ConditionCodes.BadValue,
                            ConditionLocations.ToolsControl_AddToolStatus_Status,
                            "Invalid status ID"));

                    // An unknown tool does not stop the request here; both locations fall back to
                    // -1.
                    WcfTool tool = new WcfToolGetter(dbConnection).GetByPrimaryKey(status.ToolID);
                    locationId = tool is null ? -1 : tool.HomeLocationID;
                    deviceLocationId = tool is null ? -1 : tool.DeviceLocationID;
                    return new WcfToolStatusUpdate(status, status.EmployeeID, 0, false);
                },
                delegate (WcfToolStatusUpdate update, int locationId, int requesterId)
                {
                    WcfToolChangeUpdate toolChangeUpdate = new WcfToolChangeUpdate(
                        update.ToolStatus.ToolID,
                        null,
                        null,
                        new WcfToolStatusUpdate[] { update },
                        null,
                        null,
                        null,
                        null);
                    ToolChangeUpdateCallback callbackUpdate = new ToolChangeUpdateCallback(
                        new List<WcfToolChangeUpdate> { toolChangeUpdate },
                        requesterId,
                        new ToolControlSystem.EventLogInfo
                        {
                            DeviceLocationId = deviceLocationId
                        }
                    );
                    SystemService.Mediator_AdminInterface.RequestDeviceUpdater(callbackUpdate, requesterId, deviceLocationId);
                    // Unlike Delete, this returns the posted status wrapped as the result item.
                    return new ApiToolStatusInstance(update.ToolStatus);
                }
            );
        }

        [HttpPatch]
        public HttpResponseMessage Patch(
            int toolId,
            int statusId,
            ModelWrapper<ApiToolStatusInstancePatch> toolStatus)
        {
            int deviceLocationId = -1;

            // Uses the same per-type offset as Delete, taking statusId from the route rather than
            // the request body.
            Permissions permissions = Permissions.UpdateToolStatus_Driver + statusId - 1;
            // resourceId is given as -1; the getter finds the existing status from toolId and
            // statusId instead.
            return ApiControllerHelper.PatchHelper<WcfToolStatus, ApiToolStatusInstancePatch>(
                resourceId:     -1,
                patchedItem:    toolStatus,
                request:        Request,
                permissions:    permissions,
                getter:         delegate (DbConnection dbConnection, out int locationId)
                                {
                                    // The status is keyed by the (toolId, statusId) pair. A
                                    // missing one yields null and locationId -1.
                                    WcfToolStatus status = new WcfToolStatusGetter(dbConnection)
                                        .GetByPrimaryKey((toolId, statusId));
                                    if (status is null)
                                    {
                                        locationId = -1;
                                        return null;
                                    }

                                    // The tool is read through the status's own ToolID, and a
                                    // missing tool leaves both locations at -1.
                                    WcfTool tool = new WcfToolGetter(dbConnection).GetByPrimaryKey(status.ToolID);
                                    locationId = tool is null ? -1 : tool.HomeLocationID;
                                    deviceLocationId = tool is null ? -1 : tool.DeviceLocationID;
                                    return status;
                                },
                resultItem:     delegate (WcfToolStatus status, int locationId, int requesterId)
                                {
                                    // Builds a fresh update from the status the helper passes in,
                                    // with false as the last argument as in Post, and sends it the
                                    // same way.
                                    WcfToolStatusUpdate statusUpdate = new WcfToolStatusUpdate(
                                        status,
                                        status.EmployeeID,
                                        0,
                                        false);

                                    WcfToolChangeUpdate toolChangeUpdate = new WcfToolChangeUpdate(
                                        statusUpdate.ToolStatus.ToolID,
                                        null,
                                        null,
                                        new WcfToolStatusUpdate[] { statusUpdate },
                                        null,
                                        null,
                                        null,
                                        null);
                                    ToolChangeUpdateCallback callbackUpdate = new ToolChangeUpdateCallback(
                                        new List<WcfToolChangeUpdate> { toolChangeUpdate },
                                        requesterId,
                                        new ToolControlSystem.EventLogInfo
                                        {
                                            DeviceLocationId = deviceLocationId
                                        }
                                    );
                                    SystemService.Mediator_AdminInterface.RequestDeviceUpdater(callbackUpdate, requesterId, deviceLocationId);
                                    return new ApiToolStatusInstance(statusUpdate.ToolStatus);
                                });
        }

        public static string GetDocumentation()
        {
            // Joins the documentation of both models, separated by a horizontal rule.
            return ApiToolStatus.GetDocumentation() + "<hr>" + ApiToolStatusInstance.GetDocumentation();
        }
    }
}
