/*
 * Each constructor hands off to the base, which signs or validates the token and loads its claims;
 * with no getter override, WcfToken builds a plain BaseWcfToken.
 */
using System;
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.Tokens
{
    /// <summary>
    /// Device tokens use the TCS-DEV audience and the base BaseWcfToken mapping.
    /// </summary>
    public class DeviceJwtManager : AbstractJwtManager<BaseWcfToken>
    {
        public DeviceJwtManager(string token) : base(token)
        {
        }

        public DeviceJwtManager(BaseWcfToken wcfToken) : base(wcfToken) {}

        /// <summary>
        /// Signs a new token; a null notBefore falls back to issuedAt.
        /// </summary>
        public DeviceJwtManager(string subject, DateTime expires, DateTime issuedAt, DateTime? notBefore) : base(subject, expires, issuedAt, notBefore) {}

        /// <summary>
        /// The base constructors read this before this class is built, so it must stay a constant.
        /// </summary>
        protected override string Audience { get { return "TCS-DEV"; } }
    }
}
