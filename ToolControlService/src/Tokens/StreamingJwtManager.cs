/*
 * Issues and checks short-lived tokens for the Streaming audience, which are valid for 120 minutes
 * from creation.
 */
using System;
using Microsoft.IdentityModel.JsonWebTokens;
using ToolControlSystem.Wcf;

namespace ToolControlService.Tokens
{
    class StreamingJwtManager : AbstractJwtManager<BaseWcfToken>
    {
        public StreamingJwtManager(string token) : base(token)
        {}

        /// <summary>
        /// When subject is null, the id's text becomes the subject; id 7 gives "7".
        /// </summary>
        public StreamingJwtManager(string subject, int id) : base(subject ?? id.ToString(), DateTime.UtcNow.AddMinutes(120), DateTime.UtcNow, DateTime.UtcNow)
        {}

        /// <summary>
        /// Accepts only tokens expiring at most 120 minutes from now; a token expiring at now plus
        /// 121 minutes fails.
        /// </summary>
        protected override bool AdditionalValidation(JsonWebToken validatedToken)
        {
            // We don't want the token if the expiration is too far in the future
            if (validatedToken != null && validatedToken.ValidTo.Subtract(DateTime.UtcNow).TotalMinutes <= 120)
            {
                return true;
            }
            return false;
        }

        protected override string Audience { get { return "Streaming"; } }
    }
}
