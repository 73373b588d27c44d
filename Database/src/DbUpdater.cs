using System.Data.Common;
using System.Linq;
using Common;
using Database.Getters;
using Database.UserDefinedFields;

namespace Database
{
    /// <summary>
    /// Brings a database up to the current schema at program start: creates what is missing and
    /// fills the default rows. Running it again on an up-to-date database changes nothing.
    /// </summary>
    public class DbUpdater
    {
        /// <summary>
        /// Tables without which a database counts as not created yet.
        /// </summary>
        private static readonly string[] MinimumTables = { "Parameters", "Locations", "LocationsClosure", "Employees", "Profiles", "MasterTools", "Tools", "EventLog" };

        private readonly DbConnectionStringBuilder mConnectionString;
        private readonly bool mIsServiceDb;

        public DbUpdater(DbConnectionStringBuilder connectionString, bool isServiceDb = true)
        {
            mConnectionString = connectionString;
            mIsServiceDb = isServiceDb;
        }

        public static bool MinimumDbTablesExist(DbConnection dbConnection)
        {
            return MinimumTables.All(t => DbModificationHelper.DbTableExists(t, dbConnection));
        }

        public void DbUpdate()
        {
            using (var conn = DalFactory.GetDbConnection(mConnectionString))
            {
                conn.Open();
                Log.Write("Updating database tables");

                var tableCreation = new TableCreation(conn, TableCreation.DatabaseTargets.ToolControlSystem);
                var changes = tableCreation.CreateMissingTablesAndColumns();

                // Each user-defined field has its own column on its target table.
                foreach (var udf in new WcfUserDefinedFieldGetter(conn, null, null).GetAll())
                {
                    UdfExtensions.AddColumn(udf, conn);
                }

                tableCreation.DefaultTableInitialization(mIsServiceDb);
                Log.Write($"Database tables updated ({changes} tables or columns added)");
            }
        }
    }
}
