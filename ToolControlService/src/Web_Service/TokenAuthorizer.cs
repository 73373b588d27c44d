using System;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Common;
using Database;
using Database.Update;
using ToolControlService.Tokens;

namespace ToolControlService.Web_Service
{
    /// <summary>
    /// Lets a request through only with an "Authorization: Token &lt;jwt&gt;" header whose employee
    /// token is valid and is the one stored for that employee; the employee id is then kept in the
    /// request properties under TOKEN_EMPLOYEE_ID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class TokenAuthorizer : AuthorizationFilterAttribute
    {
        public const string TOKEN_EMPLOYEE_ID = "TokenEmployeeId";

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var authorization = actionContext.Request.Headers.Authorization;
            int? employeeId = authorization != null && authorization.Scheme == WebService.AuthorizationHeaderType
                ? GetEmployeeId(authorization.Parameter)
                : null;

            if (employeeId == null)
            {
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
                return;
            }
            actionContext.Request.Properties[TOKEN_EMPLOYEE_ID] = employeeId.Value;
        }

        private static int? GetEmployeeId(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            try
            {
                var wcfToken = new EmployeeJwtManager(token).WcfToken;
                if (wcfToken == null)
                {
                    return null;
                }
                using (var dbConnection = DalFactory.GetDbConnection(SystemService.mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    // A token replaced or deleted since it was handed out no longer matches.
                    var stored = new EmployeeTokensDb(dbConnection).GetByEmployeeId(wcfToken.EmployeeId);
                    return stored != null && stored.IssuedAt == wcfToken.IssuedAt ? wcfToken.EmployeeId : (int?)null;
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Warning, "API token check failed: " + e.Message);
                return null;
            }
        }
    }
}
