/*
 * Handles employee tokens for the TCS-API audience, where the token subject holds the employee id
 * as an integer string.
 */
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Extensions;
using ToolControlSystem.Wcf;

namespace ToolControlService.Tokens
{
    public class EmployeeJwtManager : AbstractJwtManager<WcfEmployeeToken>
    {
        public EmployeeJwtManager(string token) : base(token)
        {
        }

        public EmployeeJwtManager(WcfEmployeeToken wcfToken) : base(wcfToken) {}

        protected override string Audience { get { return "TCS-API"; } }

        protected override WcfEmployeeToken WcfTokenGetter()
        {
            // A subject that isn't an integer gives a null WcfToken even though IsValid is true:
            // "12" yields employee 12, while "abc" yields null.
            if (int.TryParse(mSubject, out var id))
            {
                return new WcfEmployeeToken(id, mIssuedAt.Value.ToEpoch(), mNotBefore.Value.ToEpoch(), mExpires.Value.ToEpoch());
            }
            return null;
        }
    }
}
