/*
 * Serves read-only verification records as a paged list or as a single record by id. Each action
 * passes an optional includes string, without reading it, to ApiControllerHelper.GetHelper along
 * with a delegate that reads through WcfVerificationGetter and wraps results in ApiVerification.
 * The single-item action and outside callers share the static GetItem lookup.
 */
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

using ToolControlService.Web_Service.Models;

using Database.Getters;

using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;


namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class VerificationsController : ApiController
    {
        [HttpGet]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null)
        {
            // ToList runs the projection inside the delegate while the supplied connection is in
            // use, rather than returning a deferred query; count is set by GetAll through its out
            // parameter.
            return ApiControllerHelper.GetHelper<ApiVerification>(
                Request,
                offset,
                limit,
                null,
                (DbConnection dbConnection, int off, int lim, out int count) => (
                    new WcfVerificationGetter(dbConnection)
                        .GetAll(off, lim, out count)
                        .Select(item => new ApiVerification(item))
                        .ToList()
                ),
                1,
                includes
            );
        }

        [HttpGet]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            // The anonymous method only forwards to GetItem, so this action and direct callers of
            // GetItem return the same result.
            return ApiControllerHelper.GetHelper<ApiVerification>(
                Request,
                null,
                delegate (DbConnection dbConnection, out int locationId)
                {
                    return GetItem(dbConnection, id, out locationId);
                },
                includes
            );
        }

        /// <summary>
        /// Verifications have no location, so locationId is always -1. A missing id returns null.
        /// </summary>
        public static ApiVerification GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            locationId = -1;
            // Only the primary key is used, so an id matching no record takes the null branch
            // below.
            WcfVerification verification = new WcfVerificationGetter(dbConnection).GetByPrimaryKey(id);
            if (verification is null)
                return null;
            else
                return new ApiVerification(verification);
        }

        public static string GetDocumentation()
        {
            return ApiVerification.GetDocumentation();
        }
    }
}
