/*
 * Serves REST endpoints that list, read and patch tools, using ToolWithRelationshipInfo records
 * turned into ApiTool models. Every path reads the two user-defined field titles from
 * ServiceParametersDb. Indexes 0 and 1 are used, and these titles label the ApiTool output and can
 * also act as query parameter names. A patch loads the tool, stamps those titles onto the incoming
 * model, then sends a WcfToolChangeUpdate through a ToolChangeUpdateCallback to the tool's device
 * location.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Data.Common;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlSystem.EventLog;

using Database.Getters;
using Database.DataObjects;

using ToolControlService.CallbackUpdates;
using ToolControlService.Web_Service.Models;
using Database.Update;



namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class ToolsController : ApiController
    {
        [HttpGet, Route("api/tools")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null,
            string customerId = null, string serialNumber = null,
            string user01 = null, string user02 = null, string tag = null, int? colorTag = null,
            int homeLocationId = 1, bool? isIssued = null)
        {
            // homeLocationId, 1 by default, is both the filter on the query and the location
            // passed to the helper for the response.
            return ApiControllerHelper.GetHelper(this.Request, offset, limit,
                Permissions.GetTools | Permissions.ViewToolMaintenance,
                (DbConnection dbConnection, int off, int lim, out int count) =>
                {
                    var serviceParmsDb = new ServiceParametersDb(dbConnection);
                    string[] parms = serviceParmsDb.GetUserDefinedFieldTitles();

                    var queryPairs = this.ControllerContext.Request.GetQueryNameValuePairs();

                    // A query parameter named after the configured title wins over user01. For
                    // example, with title "Dept", "?Dept=A&user01=B" filters on A. When the lookup
                    // gives null, the plain user01 argument is used.
                    string user01Value = JsonHelpers.GetQueryValue(queryPairs, parms[0]) ?? user01;
                    string user02Value = JsonHelpers.GetQueryValue(queryPairs, parms[1]) ?? user02;                    
                    

                    var objectTypes = new List<string>() { "issuedtool", "mastertool" };
                    // Extra filters are taken from the query string for the issuedtool and
                    // mastertool object types only.
                    var extendedFilteringData = JsonHelpers.GetExtendedFilteringData(queryPairs, objectTypes);


                    var getter = new ToolWithRelationshipInfoGetter(dbConnection);


                    List<ToolWithRelationshipInfo> items = getter.FilterBy(off, lim, out count,
                        customerId, serialNumber,
                        user01Value, user02Value, tag,
                        colorTag, homeLocationId,
                        isIssued, 
                        extendedFilteringData);

                    // Each tool is labelled with the same two field titles read at the top of the
                    // lambda.
                    return items.Select(t => new ApiTool(t, parms[0], parms[1])).ToList();
                }, homeLocationId, includes);
        }


        [HttpGet, Route("api/tools/{id}")]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            return ApiControllerHelper.GetHelper(this.Request, Permissions.GetTools | Permissions.ViewToolMaintenance,
                (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId), includes);
        }

        /// <summary>
        /// Returns null with location -1 when no tool has this id. Otherwise it returns the home
        /// location and the tool labelled with the current field titles.
        /// </summary>
        public static ApiTool GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            var getter = new ToolWithRelationshipInfoGetter(dbConnection);
            ToolWithRelationshipInfo item = getter.GetByPrimaryKey(id);

            if (item != null)
            {
                locationId = item.Tool.HomeLocationID;

                var serviceParmsDb = new ServiceParametersDb(dbConnection);
                string[] parms = serviceParmsDb.GetUserDefinedFieldTitles();

                return new ApiTool(item, parms[0], parms[1]);
            }

            locationId = -1;
            return null;
        }



        [Route("api/tools/{id}"), HttpPatch]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiTool> tool)
        {   
            
            return ApiControllerHelper.PatchHelper(id, tool, this.Request, Permissions.EditTools | Permissions.ViewToolMaintenance,
                (DbConnection dbConnection, out int locationId) => {

                    // The fetch delegate also prepares the incoming body. It copies the field
                    // titles onto tool.Data so the reply built in the send delegate carries the
                    // same labels.
                    ToolWithRelationshipInfo devTool = new ToolWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);

                    if (devTool != null)
                    {
                        var serviceParmsDb = new ServiceParametersDb(dbConnection);
                        string[] parms = serviceParmsDb.GetUserDefinedFieldTitles();
                        tool.Data.UserDefinedFieldTitle01 = parms[0];
                        tool.Data.UserDefinedFieldTitle02 = parms[1];
                    }

                    // A missing tool yields null with location -1. The titles are then left
                    // untouched, since the block above is skipped.
                    locationId = devTool?.Tool.HomeLocationID ?? -1;

                    return devTool;
                },
                (ToolWithRelationshipInfo update, int locationId, int requesterId) => {
                    // The full tool from the update, not just the changed fields, is sent as the
                    // change for this id.
                    WcfToolChangeUpdate updateData = new WcfToolChangeUpdate(id, update.Tool);

                    ToolChangeUpdateCallback callback = new ToolChangeUpdateCallback(new List<WcfToolChangeUpdate>() { updateData },
                        requesterId, new EventLogInfo() { DeviceLocationId = update.Tool.DeviceLocationID });

                    // The request goes to the tool's device location, also used for the event log,
                    // not to the locationId parameter reported by the fetch delegate.
                    SystemService.Mediator_AdminInterface.RequestDeviceUpdater(callback, requesterId, update.Tool.DeviceLocationID);

                    // The response uses the titles stamped onto tool.Data in the fetch delegate.
                    return new ApiTool(update, tool.Data.UserDefinedFieldTitle01, tool.Data.UserDefinedFieldTitle02);
                });
        }

        public static string GetDocumentation() => ApiTool.GetDocumentation();
    }
}
