/*
 * Returns a new, empty error list for an issued-tool update; the update, connection and flag are
 * not read, so every update passes.
 */
using Common;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfIssuedToolUpdateValidator
    {
        public static List<ValidationError> Validate(this WcfIssuedToolUpdate update, DbConnection dbConnection, bool isServiceDb)
        {
            List<ValidationError> errors = new List<ValidationError>();

            return errors;
        }
    }
}
