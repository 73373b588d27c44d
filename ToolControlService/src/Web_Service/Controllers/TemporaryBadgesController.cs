/*
 * Serves the REST endpoints for employees' temporary badges: listing all badges, reading,
 * creating, replacing and clearing the one badge stored on an employee record. Every route takes
 * the employee's primary key as its id, not a badge id. Each action hands ApiControllerHelper a
 * delegate that reads from the database and reports a location id, and for writes a second
 * delegate that passes a WcfEmployeeUpdate to an EmployeeServiceUpdater run through
 * SystemService.mMediator. Patch relies on a local variable set by its first delegate and read by
 * its second, so the two must run in that order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Data.Common;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using EventLog = ToolControlSystem.EventLog;

using ToolControlService.Web_Service;
using ToolControlService.Web_Service.Models;
using ToolControlService.UpdateManagers;

using Database.Getters;


namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class TemporaryBadgesController : ApiController
    {
        [HttpGet, Route("api/temporarybadges")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50,
            string includes = null)
        {
            // The list has no single owning employee, so the root location id is reported and no
            // permission flag is required.
            return ApiControllerHelper.GetHelper(this.Request, offset, limit, Permissions.None,
                (DbConnection dbConnection, int off, int lim, out int count) =>
                {
                    var getter = new WcfTemporaryBadgeGetter(dbConnection);
                    // GetAll fills count through its out parameter, and that value flows back out
                    // through the lambda's out count.
                    List<WcfTemporaryBadge> badges = getter.GetAll(off, lim, out count);

                    List<ApiTemporaryBadge> items = badges.Select(e => new ApiTemporaryBadge(e)).ToList();
                    return items;
                }, EventLog.EventLog.ROOT_LOCATION_ID, includes);
        }


        [HttpGet, Route("api/temporarybadges/{id}")]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            return ApiControllerHelper.GetHelper(this.Request, Permissions.None,
                (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId), includes);
        }

        /// <summary>
        /// Looks up the employee and returns that employee's badge. The id is an employee key, not
        /// a badge key.
        /// </summary>
        public static ApiTemporaryBadge GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            locationId = -1;

            var getter = new WcfEmployeeGetter(dbConnection);
            WcfEmployee badgeHolder = getter.GetByPrimaryKey(id);

            if (badgeHolder == null)
                return null;

            // Set before the badge check. An employee who exists but has no badge returns null
            // with their home location, while an unknown employee returns null with -1.
            locationId = badgeHolder.HomeLocationId;

            WcfTemporaryBadge badge = badgeHolder.TemporaryBadge;

            if (badge != null)
                return new ApiTemporaryBadge(badge);
            else
                return null;
        }


        [Route("api/temporarybadges/{id}"), HttpDelete]
        public HttpResponseMessage Delete(int id)
        {

            // Runs once DeleteHelper has the update built below. It pushes the employee record,
            // now without a badge, through the mediator and returns no body.
            object sendItemFunc(WcfEmployeeUpdate update, int locationId, int requesterId)
            {
                EmployeeServiceUpdater updater = new EmployeeServiceUpdater(update);

                SystemService.mMediator.ExecuteUpdater(updater, requesterId);

                return null;
            }

            return ApiControllerHelper.DeleteHelper(this.Request, Permissions.RemoveEmployee,
                
                (DbConnection dbConnection, out int locationId) =>
                {
                    var getter = new WcfEmployeeGetter(dbConnection);
                    var employee = getter.GetByPrimaryKey(id);
                    if (employee == null || employee.TemporaryBadge == null)
                    {
                        locationId = -1;
                        return null;
                    }
                        

                    locationId = employee.HomeLocationId;

                    // Deleting a badge means saving the whole employee again with TemporaryBadge
                    // set to null.
                    employee.TemporaryBadge = null;

                    return new WcfEmployeeUpdate() { Employee = employee };
                }, 
                sendItemFunc);
        }



        [HttpPost, Route("api/temporaryBadges")]
        public HttpResponseMessage Post(ModelWrapper<ApiTemporaryBadge> tempBadge)
        {

            // Applies the employee update and echoes back the badge as it stands on
            // update.Employee after the updater has run.
            object sendItemFunc(WcfEmployeeUpdate update, int locationId, int requesterId)
            {
                EmployeeServiceUpdater updater = new EmployeeServiceUpdater(update);

                SystemService.mMediator.ExecuteUpdater(updater, requesterId);

                return new ApiTemporaryBadge(update.Employee.TemporaryBadge);
            }

            // Creating a badge uses the RemoveEmployee permission, the same flag that Delete and
            // Patch require.
            return ApiControllerHelper.PostHelper(tempBadge, this.Request, Permissions.RemoveEmployee, 
                (DbConnection dbConnection, out int locationId) =>
                {
                    WcfTemporaryBadge badge = tempBadge.Data.UpdateObject;

                    // Ids below 1 are rejected before the database is queried. A positive id with
                    // no matching employee is rejected just after.
                    if (badge.EmployeeId < 1)
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.rcInvalidData, ConditionLocations.rlWCF_Service, "Invalid employee ID"));

                    WcfEmployeeUpdate update = new WcfEmployeeUpdate();

                    update.Employee = new WcfEmployeeGetter(dbConnection).GetByPrimaryKey(badge.EmployeeId);

                    if (update.Employee == null)
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.rcInvalidData, ConditionLocations.rlWCF_Service, "Invalid employee ID"));

                    // Any badge the employee already has is replaced outright. Posting to an
                    // employee who has a badge therefore overwrites it.
                    update.Employee.TemporaryBadge = badge;

                    locationId = update.Employee.HomeLocationId;

                    return update;
                }, sendItemFunc);
        }


        [Route("api/temporarybadges/{id}"), HttpPatch]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiTemporaryBadgePatch> tempBadge)
        {
            // Shared by both delegates. The first fills it from the database and the second writes
            // the patched badge into it, so the second must never run without the first.
            WcfEmployeeUpdate employeeUpdate = null;

            return ApiControllerHelper.PatchHelper(id, tempBadge, this.Request, Permissions.RemoveEmployee,
                (DbConnection dbConnection, out int locationId) =>
                {
                    employeeUpdate = new WcfEmployeeUpdateGetter(dbConnection).GetByPrimaryKey(id);

                    if (employeeUpdate?.Employee == null)
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.rcInvalidData, ConditionLocations.rlWCF_Service, "Invalid employee ID"));

                    if (employeeUpdate.Employee.TemporaryBadge == null)
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.rcInvalidData, ConditionLocations.rlWCF_Service, "Employee does not have a temporary badge to patch"));

                    // Both guards above have already thrown for a null update or employee. The
                    // null-conditional and root fallback therefore never take effect here.
                    locationId = employeeUpdate?.Employee.HomeLocationId ?? EventLog.EventLog.ROOT_LOCATION_ID;

                    return employeeUpdate.Employee?.TemporaryBadge;
                },
                (WcfTemporaryBadge update, int locationId, int requesterId) =>
                {
                    // The incoming badge replaces the stored one on the employee loaded earlier,
                    // and that whole employee update is then sent through the mediator.
                    employeeUpdate.Employee.TemporaryBadge = update;

                    EmployeeServiceUpdater updater = new EmployeeServiceUpdater(employeeUpdate);

                    SystemService.mMediator.ExecuteUpdater(updater, requesterId);

                    return new ApiTemporaryBadge(employeeUpdate.Employee.TemporaryBadge);
                });

        }

        public static string GetDocumentation() => ApiTemporaryBadge.GetDocumentation();
    }


    /// <summary>
    /// Separate model type for the Patch body. Newtonsoft.Json builds it through the private
    /// constructor marked JsonConstructor, and the public one wraps an existing WcfTemporaryBadge.
    /// </summary>
    public class ApiTemporaryBadgePatch : ApiTemporaryBadge
    {
        [Newtonsoft.Json.JsonConstructor]
        private ApiTemporaryBadgePatch() : base() { }

        public ApiTemporaryBadgePatch(WcfTemporaryBadge badge) : base(badge) { }
    }
}
