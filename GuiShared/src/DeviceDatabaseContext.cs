using System;
using System.Data.Common;
using System.Linq;
using Database;
using Database.Getters;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    /// <summary>
    /// Device database tables for LINQ queries. Each table is read once, when first used, over the
    /// context's own connection.
    /// </summary>
    public class DeviceDatabaseContext : IDisposable
    {
        private readonly DbConnection mConnection;
        private IQueryable<WcfToolStatus> mToolStatuses;
        private IQueryable<WcfEmployee> mEmployees;

        public DeviceDatabaseContext(DbConnectionStringBuilder connectionString)
        {
            mConnection = DalFactory.GetDbConnection(connectionString);
            mConnection.Open();
        }

        public IQueryable<WcfToolStatus> WcfToolStatus => mToolStatuses ?? (mToolStatuses = new WcfToolStatusGetter(mConnection).GetAll().AsQueryable());

        public IQueryable<WcfEmployee> Employees => mEmployees ?? (mEmployees = new WcfEmployeeGetter(mConnection).GetAll().AsQueryable());

        public void Dispose()
        {
            mConnection.Dispose();
        }
    }
}
