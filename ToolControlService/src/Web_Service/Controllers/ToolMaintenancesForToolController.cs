/*
 * Serves read and patch endpoints for tool maintenance records, looked up either by tool or by
 * master maintenance. Reads ask WcfToolMaintenanceGetter for the matching records and wrap them in
 * a response model. A patch finds one record by tool id and master maintenance id, wraps it in a
 * WcfToolChangeUpdate and asks SystemService.Mediator_AdminInterface to run a
 * ToolChangeUpdateCallback against the tool's device location.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using System.Data.Common;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using EventLog = ToolControlSystem.EventLog;

using ToolControlService.Web_Service;
using ToolControlService.Web_Service.Models;
using ToolControlService.CallbackUpdates;

using Database.Getters;
using Database.Update;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class ToolMaintenancesForToolController : ApiController
    {
        [HttpGet, Route("api/toolmaintenancesfortool/{id}")]
        public HttpResponseMessage Get(int id)
        {
            // Both flags are OR-ed into a single Permissions value.
            return ApiControllerHelper.GetHelper(this.Request, Permissions.GetTools | Permissions.ViewToolMaintenance,
                (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId));
        }


        /// <summary>
        /// Returns null with location -1 for an unknown tool. A known tool with no maintenance
        /// records still produces a model, built from an empty or short list.
        /// </summary>
        public static ApiToolMaintenancesForTool GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            var toolGetter = new WcfToolGetter(dbConnection);
            var tool = toolGetter.GetByPrimaryKey(id);

            if (tool == null)
            {
                locationId = -1;
                return null;
            }

            var getter = new WcfToolMaintenanceGetter(dbConnection);
            List<WcfToolMaintenance> maints = getter.FilterByToolId(id);

            locationId = tool.HomeLocationID;
            return new ApiToolMaintenancesForTool(maints, id);
        }
        

        /// <summary>
        /// id is the tool id and id2 the master maintenance id. Together they pick a single
        /// maintenance record.
        /// </summary>
        [HttpPatch, Route("api/toolmaintenancesfortool/{id}/{id2}")]
        public HttpResponseMessage Patch(int id, int id2, ModelWrapper<ApiToolMaintenanceInstance> toolMaint)
        {
            return ApiControllerHelper.PatchHelper(id, toolMaint, this.Request, Permissions.EditTools | Permissions.ViewToolMaintenance,
                (DbConnection dbConnection, out int locationId) => {

                    WcfToolMaintenance maint = new WcfToolMaintenanceGetter(dbConnection).GetByToolIdAndMasterMaintenanceId(id, id2);
                    if (maint == null)
                    {
                        locationId = -1;
                        return null;
                    }
                    // Unlike GetItem, this uses the tool's device location, not its home location.
                    // It falls back to the root location if the tool row is missing.
                    locationId = new WcfToolGetter(dbConnection).GetByPrimaryKey(maint.ToolId)?.DeviceLocationID ?? EventLog.EventLog.ROOT_LOCATION_ID;
                    return maint;
                },
                (WcfToolMaintenance maintenance, int locationId, int requesterId) =>
                {
                    // The change is scoped to the tool from the route, with this one maintenance
                    // record as its only change.
                    WcfToolChangeUpdate update = new WcfToolChangeUpdate(id)
                    {
                        ToolMaintenanceChanges = new WcfToolMaintenance[] { maintenance },
                    };

                    // The same location id goes to the event log info and to the device updater
                    // request.
                    ToolChangeUpdateCallback requestUpdater = new ToolChangeUpdateCallback(new List<WcfToolChangeUpdate>() { update }, requesterId, new EventLogInfo() { DeviceLocationId = locationId });

                    SystemService.Mediator_AdminInterface.RequestDeviceUpdater(requestUpdater, requesterId, locationId);

                    // Returns the same maintenance object that was passed in, taken from the array
                    // built above.
                    return update.ToolMaintenanceChanges[0];
                });
        }


        public static string GetDocumentation() => ApiToolMaintenancesForTool.GetDocumentation() + "<hr>" + ApiToolMaintenanceInstance.GetDocumentation();
    }

    [TokenAuthorizer]
    public class ToolMaintenancesForMasterMaintenanceController : ApiController
    {
        [HttpGet, Route("api/toolmaintenancesformastermaintenance/{id}")]
        public HttpResponseMessage GetForMasterMaintenance(int id)
        {
            // No permission is passed here, unlike the per-tool route.
            return ApiControllerHelper.GetHelper(this.Request, null,
                (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId));
        }


        public static ApiToolMaintenancesForMasterMaintenance GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            // Stays -1 even when the master maintenance exists, because no location is read for
            // it.
            locationId = -1;

            var masterMaintGetter = new MasterMaintenanceDb(dbConnection, true);
            var masterMaint = masterMaintGetter.GetById(id);

            // An unknown master maintenance id returns null. A known one with no tool records
            // yields a model built from what FilterByMasterMaintenanceId returns.
            if (masterMaint == null)
                return null;            
            
            var getter = new WcfToolMaintenanceGetter(dbConnection);
            List<WcfToolMaintenance> maints = getter.FilterByMasterMaintenanceId(id);


            return new ApiToolMaintenancesForMasterMaintenance(maints, id);
        }


        /// <summary>
        /// Joins the two models' documentation with an HTML horizontal rule between them.
        /// </summary>
        public static string GetDocumentation() => ApiToolMaintenancesForMasterMaintenance.GetDocumentation() + "<hr>" + ApiToolMaintenanceInstance.GetDocumentation();
    }
}
