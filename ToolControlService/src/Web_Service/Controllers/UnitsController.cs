/*
 * Serves read-only unit records over the token-checked web API, as a paged list or as a single
 * unit by id. Both actions hand a delegate to ApiControllerHelper.GetHelper, which supplies the
 * DbConnection; the delegates read through WcfUnitGetter and wrap each record in ApiUnit. GetItem
 * is static and public, so it can be called with any open connection.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Http;
using System.Web.Http;

using ToolControlService.Web_Service.Models;

using Database.Getters;

using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;


namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class UnitsController : ApiController
    {
        [HttpGet]
        [Route("api/units")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50)
        {
            // With the defaults, a request with no query values asks for the first 50 units;
            // offset and limit come back into the delegate as off and lim.
            return ApiControllerHelper.GetHelper<ApiUnit>(
                Request,
                offset,
                limit,
                null,
                delegate (DbConnection dbConnection, int off, int lim, out int count)
                {
                    List<ApiUnit> ret = new List<ApiUnit>();
                    // count is filled through the getter's out parameter, which the delegate
                    // signature requires on every path.
                    IEnumerable<WcfUnit> items = new WcfUnitGetter(dbConnection).GetAll(off, lim, out count);
                    // A page with no units gives an empty list, not null.
                    foreach (WcfUnit item in items)
                        ret.Add(new ApiUnit(item));

                    return ret;
                },
                1,
                null);
        }

        [HttpGet]
        [Route("api/units/{id}")]
        public HttpResponseMessage Get(int id)
        {
            // No permission is required beyond the token. locationId is always -1, since units are
            // not tied to a location.
            return ApiControllerHelper.GetHelper<ApiUnit>(Request, null, (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId), null);
        }

        public static ApiUnit GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            // Set before the lookup so the out parameter is assigned on both the found and
            // not-found paths.
            locationId = -1;
            WcfUnit unit = new WcfUnitGetter(dbConnection).GetByPrimaryKey(id);
            // A missing unit returns null with locationId still -1.
            if (unit != null)
                return new ApiUnit(unit);

            return null;
        }

        public static string GetDocumentation()
        {
            return ApiUnit.GetDocumentation();
        }
    }
}
