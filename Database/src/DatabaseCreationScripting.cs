using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolControlSystem;

namespace Database
{
    /// <summary>
    /// T-SQL scripts that set up the service database on SQL Server: the login, the database, its
    /// user with the roles the service needs, and (for the full script) the tables. Names are
    /// quoted as identifiers and passwords as string literals, since these statements take no
    /// parameters.
    /// </summary>
    public static class DatabaseCreationScripting
    {
        /// <summary>
        /// Reading and writing rows, plus adding columns and tables when the service updates the
        /// schema at start.
        /// </summary>
        private static readonly string[] RequiredRoles = { "db_datareader", "db_datawriter", "db_ddladmin" };

        public static string GetLoginCreationScript(string safeLoginName, string credential)
        {
            return $"CREATE LOGIN {QuoteIdentifier(safeLoginName)} WITH PASSWORD = {QuoteLiteral(credential)}";
        }

        public static string GetDatabaseCreationScript(string safeDatabaseName)
        {
            return "CREATE DATABASE " + QuoteIdentifier(safeDatabaseName);
        }

        public static string GetDbUserCreationScript(string safeUserName)
        {
            return $"CREATE USER {QuoteIdentifier(safeUserName)} FOR LOGIN {QuoteIdentifier(safeUserName)}";
        }

        public static IEnumerable<string> GetGrantRequiredRolesToDbUserScript(string safeUserName)
        {
            return RequiredRoles.Select(role => $"EXEC sp_addrolemember {QuoteLiteral(role)}, {QuoteLiteral(safeUserName)}");
        }

        /// <summary>
        /// The whole setup as one script to run by hand, in batches split by GO. The login's
        /// password is left as a placeholder to fill in.
        /// </summary>
        public static string GetDatabaseCreationScript(ServicePreferences preferences)
        {
            var sb = new StringBuilder();
            var useSqlLogin = !preferences.DatabaseUseWindowsAuthentication;
            if (useSqlLogin)
            {
                sb.AppendLine("-- Replace <password> with the service's database password.");
                sb.AppendLine(GetLoginCreationScript(preferences.DatabaseUser, "<password>"));
                sb.AppendLine("GO");
            }
            sb.AppendLine(GetDatabaseCreationScript(preferences.DatabaseName));
            sb.AppendLine("GO");
            sb.AppendLine("USE " + QuoteIdentifier(preferences.DatabaseName));
            sb.AppendLine("GO");
            if (useSqlLogin)
            {
                sb.AppendLine(GetDbUserCreationScript(preferences.DatabaseUser));
                foreach (var grant in GetGrantRequiredRolesToDbUserScript(preferences.DatabaseUser))
                {
                    sb.AppendLine(grant);
                }
                sb.AppendLine("GO");
            }
            sb.AppendLine("-- The default rows are filled in when the service first starts.");
            foreach (var table in DatabaseSchema.Tables())
            {
                sb.AppendLine(table.CreateTableDdl());
            }
            sb.AppendLine("GO");
            return sb.ToString();
        }

        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        private static string QuoteLiteral(string value)
        {
            return "N'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
    }
}
