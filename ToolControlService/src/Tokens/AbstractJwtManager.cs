/*
 * Wraps a signed JSON Web Token, either by checking an incoming token string or by signing a new
 * one from a subject and times and then checking that result too. Both paths end in
 * ValidateAndLoadToken, which sets IsValid and copies the subject and time claims into the
 * protected fields. WcfTokenGetter turns those fields into a WCF token the first time WcfToken is
 * read. Signing uses the inherited RsaPrivate key and checking uses RsaPublic, each disposed after
 * use. Subclasses fix the audience, and may add checks or build their own WCF token type.
 */
using System;
using System.Collections.Generic;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.Security.Cryptography;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Extensions;
using ToolControlSystem.Wcf;

namespace ToolControlService.Tokens
{
    public abstract class AbstractJwtManager<T_TOKEN> : ServiceKeyManager where T_TOKEN : BaseWcfToken
    {
        /// <summary>
        /// Claims of the last checked token, read by WcfTokenGetter overrides to build the WCF
        /// token.
        /// </summary>
        protected string mSubject;
        protected DateTime? mExpires;
        protected DateTime? mIssuedAt;
        protected DateTime? mNotBefore;

        // Used when the token isn't valid; used by service for the error message
        public string Token { get; private set; }
        public bool IsValid { get; private set; }

        // Lazy loaded
        private T_TOKEN mWcfToken;
        public T_TOKEN WcfToken
        {
            // Built once and cached. For an invalid token the result is null and nothing is
            // cached, so every later read checks IsValid again and returns null again.
            get { return mWcfToken ?? (mWcfToken = !IsValid ? null : WcfTokenGetter()); }
        }

        private const string mIssuer = "TCS";
        protected abstract string Audience { get; }

        #region Constructors
        protected AbstractJwtManager(string token)
        {
            ValidateAndLoadToken(token);
        }

        protected AbstractJwtManager(BaseWcfToken wcfToken) : this(wcfToken.Subject, wcfToken.ExpiresDateTime, wcfToken.IssuedAtDateTime, wcfToken.NotBeforeDateTime) {}

        // Use this constructor to generate a new token for an existing WCF token that doesn't have a token.
        //  All error checking should already have been performed on the wcf token before getting here.
        protected AbstractJwtManager(string subject, DateTime expires, DateTime issuedAt, DateTime? notBefore)
        {
            // NOTE - using RS512 instead of RS256 - needed because key was larger than recommended?
            string generatedToken;

            using (var privateRsa = RsaPrivate())
            {
                // NotBefore falls back to issuedAt when none is given, so the token is usable from
                // its issue time. The subject goes in as the sub claim.
                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    Issuer = mIssuer,
                    Audience = Audience,
                    IssuedAt = issuedAt,
                    Expires = expires,
                    NotBefore = notBefore.GetValueOrDefault(issuedAt),
                    Subject = new ClaimsIdentity(new List<Claim> { new Claim("sub", subject) }),
                    SigningCredentials = new SigningCredentials(GetRsaSecurityKey(privateRsa), SecurityAlgorithms.RsaSha512)
                };

                generatedToken = new JsonWebTokenHandler().CreateToken(tokenDescriptor);
            }

            // The newly signed token goes through the same checks as an incoming one, which sets
            // IsValid and the claim fields; an expires already in the past gives an invalid token.
            ValidateAndLoadToken(generatedToken);
        }
        #endregion

        #region Validation and Initialization
        private void ValidateAndLoadToken(string token)
        {
            Token = token;

            // Using async version because the sync version throws
            //  an exceptions for illegal tokens
            JsonWebToken validatedToken = null;
            using (var rsa = RsaPublic())
            {
                // Issuer, audience and signature are checked against the public key, and lifetime
                // uses the library defaults; .Result blocks until the check completes.
                var validationResult = new JsonWebTokenHandler().ValidateTokenAsync(Token, new TokenValidationParameters
                {
                    ValidIssuer = mIssuer,
                    ValidAudience = Audience,
                    IssuerSigningKey = GetRsaSecurityKey(rsa)
                }).Result;

                if (validationResult.IsValid)
                {
                    validatedToken = validationResult.SecurityToken as JsonWebToken;
                }

                // Short-circuit && calls AdditionalValidation only for tokens the library
                // accepted.
                IsValid = validationResult.IsValid && AdditionalValidation(validatedToken);
            }

            // The fields are filled even when only AdditionalValidation rejected the token, and
            // are null only when the library check failed.
            mSubject = validatedToken?.Subject;
            mExpires = validatedToken?.ValidTo;
            mIssuedAt = validatedToken?.IssuedAt;
            mNotBefore = validatedToken?.ValidFrom;
        }

        protected virtual bool AdditionalValidation(JsonWebToken validatedToken)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// Provider caching is turned off for this key, so no signature provider is kept for an RSA
        /// instance the callers' using blocks dispose.
        /// </summary>
        private RsaSecurityKey GetRsaSecurityKey(RSA rsa)
        {
            var key = new RsaSecurityKey(rsa);
            key.CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false };  // Taken directly from library - not documented

            return key;
        }

        protected virtual T_TOKEN WcfTokenGetter()
        {
            // Turns the claim times into epoch values; reached only when IsValid is true, where
            // the library check has filled all three times.
            return new BaseWcfToken(mSubject, mIssuedAt.Value.ToEpoch(), mNotBefore.Value.ToEpoch(), mExpires.Value.ToEpoch()) as T_TOKEN;
        }
    }
}
