/*
 * Web API controllers serve event logs, groups, issue behaviors, issued tools, languages and
 * generic locations, each class marked with TokenAuthorizer. Each action hands ApiControllerHelper
 * a permission and one or two delegates; the helper supplies a DbConnection, and each delegate
 * queries a getter, wraps the Wcf record in an Api model, and returns the record's location id
 * through an out parameter. Writes use two delegates: the first loads or builds the update object
 * and sets its location, and the second sends that object through the system mediator and returns
 * the model to reply with. Issue behaviors and languages come from enums through GetEnumHelper,
 * not from the database.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using Database.Getters;
using Database.Update;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.Wcf;
using EventLogGetter = Database.Getters.WcfEventLogGetter;
using GroupUpdateGetter = Database.Getters.AbstractGetter<ToolControlSystem.Wcf.WcfGroupUpdate, int>;
using ToolGetter = Database.Getters.AbstractGetter<ToolControlSystem.Wcf.WcfTool, int>;
using LocationGenericGetter = Database.Getters.AbstractGetter<ToolControlSystem.Wcf.WcfLocationGeneric, int>;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class EventlogsController : ApiController
    {
        [HttpGet]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null, string actions = null, int? startid = null, int? endid = null, DateTime? startdate = null, DateTime? enddate = null, int locationId = 1, int? employeeId = null, string workOrder_search = null)
        {
            // The helper gets the outer offset and limit, but the delegate queries with the off
            // and lim it is handed back, so any paging change the helper makes is what reaches
            // FilterBy.
            return ApiControllerHelper.GetHelper<ApiEventlog>(Request, offset, limit, Permissions.CAN_VIEW_EVENTLOGS, 
                delegate (DbConnection dbConnection, int off, int lim, out int count)
                {
                    // A null or empty actions string leaves this list empty. Otherwise "3,7,12"
                    // becomes [3, 7, 12].
                    List<int> acts = new List<int>();
                    if (!String.IsNullOrEmpty(actions))
                    {
                        // Any piece that fails to convert is reported as a PARSING_ERROR
                        // ToolControlException, not as the raw conversion exception. Examples are
                        // "3,x" or "3," with its empty last piece.
                        try
                        {
                            acts.AddRange(actions.Split(',').Select(n => Convert.ToInt32(n)));
                        } catch
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.PARSING_ERROR, ConditionLocations.SERVICE_API_EVENTLOGS_CONTROLLER, "Failed to parse actions string into array of action IDs"));
                        }
                    }
                    // All query-string pairs are passed in with the single key "employee", and the
                    // result goes to FilterBy as extendedFiltering.
                    var keyStrings = new List<string>() { "employee" };
                    var parameters = JsonHelpers.GetExtendedFilteringData(Request.GetQueryNameValuePairs(), keyStrings);
                    // The variable has the base getter type from the alias but holds the
                    // _LoggingToolId variant, so that type's implementation handles FilterBy
                    // wherever it overrides the base.
                    EventLogGetter eventLogGetter = new WcfEventLogGetter_LoggingToolId(dbConnection);
                    // FilterBy fills count, which goes back to the helper through the delegate's
                    // out parameter alongside the converted page.
                    return eventLogGetter.FilterBy(offset: off, limit: lim, count: out count, actions: acts, startId: startid, endId: endid, startDate: startdate, endDate: enddate, locationId: locationId, employeeId: employeeId, workOrder_search: workOrder_search, extendedFiltering: parameters).Select(e => new ApiEventlog(e)).ToList();

                }, locationId, includes);
        }

        public static string GetDocumentation()
        {
            return ApiEventlog.GetDocumentation();
        }
    }

    [TokenAuthorizer]
    public class GroupsController : ApiController
    {
        [HttpGet]
        [Route("api/groups")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null, bool? deactivated = null, int locationId = 1)
        {
            return ApiControllerHelper.GetHelper<ApiGroup>(Request, offset, limit, Permissions.CAN_VIEW_GROUPS,
                delegate (DbConnection dbConnection, int off, int lim, out int count)
                {
                    WcfGroupUpdateGetter groupGetter = new WcfGroupUpdateGetter(dbConnection);
                    // The location id from the query is passed as homeLocationId, so the list only
                    // covers groups whose home location matches the filter FilterBy applies.
                    return groupGetter.FilterBy(offset: off, limit: lim, count: out count, deactivated: deactivated, homeLocationId: locationId).Select(e => new ApiGroup(e)).ToList();
                }, locationId, includes);
        }

        [HttpGet]
        [Route("api/groups/{id}")]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            return ApiControllerHelper.GetHelper<ApiGroup>(Request, Permissions.CAN_VIEW_GROUPS, delegate (DbConnection dbConnection, out int locationId)
            {
                return GetItem(dbConnection, id, out locationId);
            }, includes);
        }
        /// <summary>
        /// Public and static so other code can fetch one group with an open connection. It returns
        /// null with locationId -1 when the update is missing or has no Group.
        /// </summary>
        public static ApiGroup GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            locationId = -1;
            GroupUpdateGetter groupGetter = new WcfGroupUpdateGetter(dbConnection);
            WcfGroupUpdate groupUpdate = groupGetter.GetByPrimaryKey(id);
            if (groupUpdate?.Group != null)
            {
                locationId = groupUpdate.Group.HomeLocationId;
                return new ApiGroup(groupUpdate);
            }
            else
            {
                return null;
            }
        }

        [Route("api/groups/{id}")]
        [HttpDelete]
        public HttpResponseMessage Delete(int id)
        {
            // Deleting does not remove the row here. The group is loaded, flagged as deactivated
            // and sent through the same updater that Post and Patch use.
            return ApiControllerHelper.DeleteHelper<WcfGroupUpdate>(Request, Permissions.CAN_MODIFY_GROUPS, delegate (DbConnection dbConnection, out int locationId)
            {
                AbstractGetter<WcfGroup, int> groupGetter = new WcfGroupGetter(dbConnection);
                WcfGroup group = groupGetter.GetByPrimaryKey(id);
                // A missing group yields null with location -1, and the helper receives those
                // values.
                if (group == null)
                {
                    locationId = -1;
                    return null;
                }
                else
                {
                    locationId = group.HomeLocationId;

                    group.Deactivated = true;
                    return new WcfGroupUpdate() { Group = group };
                }

            }, delegate (WcfGroupUpdate update, int locationId, int requesterId)
            {
                ToolControlService.UpdateManagers.GroupServiceUpdater u = new ToolControlService.UpdateManagers.GroupServiceUpdater(update);
                // The mediator applies the update on behalf of requesterId, and the reply is built
                // from that same update object.
                SystemService.mMediator.ExecuteUpdater(u, requesterId);
                return new ApiGroup(update);
            });
        }

        [HttpPost]
        [Route("api/groups")]
        public HttpResponseMessage Post(ModelWrapper<ApiGroup> group)
        {
            return ApiControllerHelper.PostHelper<WcfGroupUpdate, ApiGroup>(group, Request, Permissions.CAN_MODIFY_GROUPS,
                delegate (DbConnection dbConnection, out int locationId)
                {
                    // The id is forced to -1 whatever the client sent, so a Post cannot name an
                    // existing group id.
                    WcfGroupUpdate tc = group.Data.UpdateObject;
                    tc.Group.Id = -1;// ovewrite just in case
                    locationId = tc.Group.HomeLocationId;
                    return tc;
                }, delegate (WcfGroupUpdate update, int locationId, int requesterId)
                {
                    ToolControlService.UpdateManagers.GroupServiceUpdater u = new ToolControlService.UpdateManagers.GroupServiceUpdater(update);
                    SystemService.mMediator.ExecuteUpdater(u, requesterId);
                    return new ApiGroup(update);
                });
        }

        [HttpPatch]
        [Route("api/groups/{id}")]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiGroup> group)
        {
            // Patch asks for CAN_UPDATE_GROUPS, while Post and Delete ask for CAN_MODIFY_GROUPS.
            return ApiControllerHelper.PatchHelper<WcfGroupUpdate, ApiGroup>(id, group, Request, Permissions.CAN_UPDATE_GROUPS,
                    delegate (DbConnection dbConnection, out int locationId)
                    {
                        GroupUpdateGetter groupUpdateGetter = new WcfGroupUpdateGetter(dbConnection);
                        WcfGroupUpdate db = groupUpdateGetter.GetByPrimaryKey(id);
                        // When no record is found, db is null and the location falls back to -1.
                        locationId = db?.Group.HomeLocationId ?? -1;
                        return db;
                    }, delegate (WcfGroupUpdate update, int locationId, int requesterId)
                {
                    ToolControlService.UpdateManagers.GroupServiceUpdater u = new ToolControlService.UpdateManagers.GroupServiceUpdater(update);
                    SystemService.mMediator.ExecuteUpdater(u, requesterId);
                    return new ApiGroup(update);
                });
        }

        public static string GetDocumentation()
        {
            return ApiGroup.GetDocumentation();
        }
    }

    [TokenAuthorizer]
    public class IssueBehaviorsController : ApiController
    {
        [HttpGet]
        [Route("api/issuebehaviors")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50)
        {
            // The enum values are paged by offset and limit, and each value is mapped to its Api
            // model by the lambda.
            return ApiControllerHelper.GetEnumHelper<IssueBehavior>(Request, offset, limit, ct => new ApiIssueBehavior(ct));
        }
        [HttpGet]
        [Route("api/issuebehaviors/{id}")]
        public HttpResponseMessage Get(int id)
        {
            return ApiControllerHelper.GetEnumHelper<IssueBehavior>(Request, id, ct => new ApiIssueBehavior(ct));
        }

        public static string GetDocumentation()
        {
            return ApiIssueBehavior.GetDocumentation();
        }
    }

    [TokenAuthorizer]
    public class IssuedToolsController : ApiController
    {
        [HttpGet]
        [Route("api/issuedtools/{id}")]
        public HttpResponseMessage Get(int id)
        {
            return ApiControllerHelper.GetHelper<ApiIssuedTool>(Request, Permissions.CAN_REMOTE_ISSUE_TOOLS, delegate (DbConnection dbConnection, out int locationId)
                {
                    return GetItem(dbConnection, id, out locationId);
                });
        }
        /// <summary>
        /// The tool must exist first, because its HomeLocationID becomes the reported location. A
        /// missing tool returns null with location -1 before any issued-tool lookup.
        /// </summary>
        public static ApiIssuedTool GetItem (DbConnection dbConnection, int id, out int locationId)
        {
            //Get tool with id first
            ToolGetter toolGetter = new WcfToolGetter(dbConnection);
            WcfTool tool = toolGetter.GetByPrimaryKey(id);

            if (tool == null)
            {
                locationId = -1;
                return null;
            }

            // The lookup matches the id either as an id or as a logging id, and the resulting list
            // and the requested id go into one ApiIssuedTool.
            List<WcfIssuedTool> issuedTools = new IssuedToolDb(dbConnection).GetByIdOrLoggingId(id);

            locationId = tool.HomeLocationID;
            return new ApiIssuedTool(issuedTools, id);
        }

        [HttpPatch]
        [Route("api/issuedtools/{id}")]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiIssuedToolInstance> issuedTool)
        {
            // Both delegates capture this local. The first sets it from the tool, and the second
            // reads it to route the device update. If the first never assigns it, it keeps
            // ROOT_LOCATION_ID.
            int deviceLocationId = EventLog.ROOT_LOCATION_ID;
            // Two permission flags are combined with a bitwise OR into one value for the helper.
            return ApiControllerHelper.PatchHelper<WcfIssuedTool, ApiIssuedToolInstance>(id, issuedTool, Request, Permissions.CAN_REMOTE_ISSUE_TOOLS | Permissions.CAN_REMOTE_RETURN,
                delegate (DbConnection dbConnection, out int locationId)
                {
                    IssuedToolDb issuedToolDb = new IssuedToolDb(dbConnection);
                    WcfIssuedTool db = issuedToolDb.GetById(id);
                    ToolGetter toolGetter = new WcfToolGetter(dbConnection);
                    // The same id is used as the issued-tool id and as the tool primary key.
                    WcfTool tool = toolGetter.GetByPrimaryKey(id);
                    // A missing tool sends both the home and the device location to
                    // ROOT_LOCATION_ID rather than -1.
                    locationId = tool?.HomeLocationID ?? EventLog.ROOT_LOCATION_ID;
                    deviceLocationId = tool?.DeviceLocationID ?? EventLog.ROOT_LOCATION_ID;
                    return db;
                }, delegate (WcfIssuedTool issued, int locationId, int requesterId)
                {
                    // The change update carries only the issued-tool change. The other constructor
                    // arguments are null and the two zeros are passed as they stand.
                    WcfToolChangeUpdate up = new WcfToolChangeUpdate(id, null, null, null, null, null, null, null) { IssuedToolChange = new WcfIssuedToolUpdate(issued,requesterId, 0 ,0) };
                    
                    CallbackUpdates.ToolChangeUpdateCallback update = new CallbackUpdates.ToolChangeUpdateCallback(new List<WcfToolChangeUpdate>() { up }, requesterId, new EventLogInfo() 
                    {
                        DeviceLocationId = deviceLocationId,
                    });
                    // Unlike the group actions, this change is queued as a device updater for
                    // deviceLocationId instead of being run by mMediator. The reply is built from
                    // the patched object without waiting for a result.
                    SystemService.Mediator_AdminInterface.RequestDeviceUpdater(update, requesterId, deviceLocationId);
                    return new ApiIssuedToolInstance(issued);
                }) ;
        }

        public static string GetDocumentation()
        {
            // The two documentation blocks are joined with an HTML horizontal rule.
            return ApiIssuedTool.GetDocumentation() + "<hr>" + ApiIssuedToolInstance.GetDocumentation();
        }
    }

    [TokenAuthorizer]
    public class LanguagesController : ApiController
    {
        [HttpGet]
        [Route("api/languages")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50)
        {
            return ApiControllerHelper.GetEnumHelper<Languages>(Request, offset, limit, ct => new ApiLanguage(ct));
        }
        [HttpGet]
        [Route("api/languages/{id}")]
        public HttpResponseMessage Get(int id)
        {
            return ApiControllerHelper.GetEnumHelper<Languages>(Request, id, ct => new ApiLanguage(ct));
        }

        public static string GetDocumentation()
        {
            return ApiLanguage.GetDocumentation();
        }
    }
    [TokenAuthorizer]
    public class LocationGenericsController : ApiController
    {
        [HttpGet]
        public HttpResponseMessage Get(int offset = 0, int limit = 50)
        {
            // No permission is passed, and the list is tied to ROOT_LOCATION_ID rather than to a
            // caller-chosen location.
            return ApiControllerHelper.GetHelper<ApiLocationGeneric>(Request, offset, limit, null, delegate (DbConnection dbConnection, int off, int lim, out int count)
            {
                LocationGenericGetter locationGenericGetter = new WcfLocationGenericGetter(dbConnection);
                return locationGenericGetter.GetAll(offset: off, limit: lim, count: out count).Select(e => new ApiLocationGeneric(e)).ToList();
            }, EventLog.ROOT_LOCATION_ID);
        }

        [HttpGet]
        public HttpResponseMessage Get(int id)
        {
            return ApiControllerHelper.GetHelper<ApiLocationGeneric>(Request, null, delegate (DbConnection dbConnection, out int locationId)
            {
                return GetItem(dbConnection, id, out locationId);
            });
        }
        public static ApiLocationGeneric GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            // locationId stays -1 even when the record is found, because generic locations carry
            // no location of their own here.
            locationId = -1;
            LocationGenericGetter locationGenericGetter = new WcfLocationGenericGetter(dbConnection);
            WcfLocationGeneric locationGeneric = locationGenericGetter.GetByPrimaryKey(id);
            if (locationGeneric != null)
            {
                return new ApiLocationGeneric(locationGeneric);
            }
            else
            {
                return null;
            }
        }

        public static string GetDocumentation()
        {
            return ApiLocationGeneric.GetDocumentation();
        }
    }
}
