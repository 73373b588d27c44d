/*
 * Database-backed base for device setup. The serial number and rejoin-credential steps work
 * through a connection built from mInfo's connection string, while the join and network menu steps
 * go to the platform-specific builder given at construction.
 */
using System;
using System.Transactions;
using Database;
using GuiShared.Device.NewDeviceSetup;
using GuiShared.ServiceInterface;

namespace GuiShared
{
    public abstract class AbstractNewDeviceSetupDb : AbstractNewDeviceSetup
    {
        private readonly INewDeviceSetupPlatformBuilder mPlatformSpecificBuilder;

        protected AbstractNewDeviceSetupDb(IDeviceInfoBase info, INewDeviceSetupPlatformBuilder platformSpecificBuilder)
            : base(info)
        {
            mPlatformSpecificBuilder = platformSpecificBuilder;
        }

        protected override void WriteNewSerialNumber(string newSerialNumber)
        {
            using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();

                // Device tables are set up for the new serial number against the parameters-only
                // target.
                new TableCreation(conn, TableCreation.DatabaseTargets.ParametersOnly).
                    NewDeviceTableSetup(newSerialNumber);
            }
        }

        protected override void ClearRejoinServiceCredentials()
        {
            // Complete is reached only if clearing succeeds. An exception skips it, and the scope
            // then rolls the change back on dispose.
            using (var transaction = new TransactionScope())
            {
                using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();

                    DeviceServiceResumeJoin.ClearRestartCredentials(conn, mInfo.DeviceParameters);
                    transaction.Complete();
                }
            }
        }

        protected override void JoinServiceProcess(JoinServiceInfo joinInfo, Action<object> callback)
        {
            mPlatformSpecificBuilder.JoinServiceProcess(joinInfo, callback);
        }

        protected override void NetworkSetupMenu(string title, Action finishedCallback )
        {
            mPlatformSpecificBuilder.NetworkSetupMenu(title, finishedCallback);
        }
    }
}
