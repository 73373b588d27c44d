/*
 * Stores and looks up device tokens in DeviceTokens, where Add writes the Subject with the token's
 * three BigInt times. ExistsForSerialNumber asks only whether any row has that subject.
 * IsActiveToken requires the subject and all three times to match, so a token with the same
 * subject but a different issue time is not active. Delete removes every row of a subject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// DeviceTokens: the tokens handed to devices, by the device serial number as Subject.
    /// </summary>
    public class DeviceTokenDb : IDbUpdater<BaseWcfToken>
    {
        private readonly DbConnection mDbConnection;

        public DeviceTokenDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(BaseWcfToken token)
        {
            Insert(mDbConnection, "DeviceTokens", ("Subject", SqlDbType.NVarChar, token.Subject), ("IssuedAt", SqlDbType.BigInt, token.IssuedAt),
                ("NotBefore", SqlDbType.BigInt, token.NotBefore), ("Expires", SqlDbType.BigInt, token.Expires));
        }

        public void Delete(string serialNumber)
        {
            // Matches on Subject alone, so every stored token of that serial number goes, whatever
            // its times.
            Execute(mDbConnection, "DELETE FROM DeviceTokens WHERE Subject = @subject", Param("@subject", SqlDbType.NVarChar, serialNumber));
        }

        public bool ExistsForSerialNumber(string serialNumber)
        {
            // A null result, as when the query finds no row, means no token is stored for the
            // subject.
            return Scalar(mDbConnection, "SELECT 1 FROM DeviceTokens WHERE Subject = @subject", Param("@subject", SqlDbType.NVarChar, serialNumber)) != null;
        }

        /// <summary>
        /// True when this very token (subject and times) is the one stored.
        /// </summary>
        public bool IsActiveToken(BaseWcfToken token)
        {
            // All four values must match: a token reissued for the same device with other times
            // fails this check.
            return Scalar(mDbConnection, @"SELECT 1 FROM DeviceTokens
WHERE Subject = @subject AND IssuedAt = @issuedAt AND NotBefore = @notBefore AND Expires = @expires",
                Param("@subject", SqlDbType.NVarChar, token.Subject), Param("@issuedAt", SqlDbType.BigInt, token.IssuedAt),
                Param("@notBefore", SqlDbType.BigInt, token.NotBefore), Param("@expires", SqlDbType.BigInt, token.Expires)) != null;
        }
    }
}
