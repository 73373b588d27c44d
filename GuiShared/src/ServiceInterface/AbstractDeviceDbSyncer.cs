using Common;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using System.Collections.Generic;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Syncronizes the local database with the one on the server
    /// </summary>
    public abstract class AbstractDeviceDbSyncer : DbSyncer
    {
        #region Member Variables

        /// <summary>
        /// Location used to select which assigned tools are fetched in AssignedToolsSync.
        /// </summary>
        protected readonly int mJoiningLocationId;

        #endregion //Member Variables

        #region Constructors

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="joiningLocationId"></param>
        protected AbstractDeviceDbSyncer(int joiningLocationId, IDisplayManagerBase info)
            : base(info)
        {
            mJoiningLocationId = joiningLocationId;
        }

        #endregion

        /// <summary>
        /// syncs notifications from the server to local database
        /// </summary>
        protected override void NotificationsSync()
        {
            //Nothing to do when synchronized as this device doesn't have notifications
        }
        /// <summary>
        /// syncs reports from the server to local database
        /// </summary>
        protected override void ReportsSync()
        {
            //Nothing to do when synchronized as this device doesn't have reports
        }

        /// <summary>
        /// syncs scheduled reports from the server to local database
        /// </summary>
        protected override void ScheduledReportsSync()
        {
            //Nothing to do when synchronized as this device doesn't have reports
        }

        /// <summary>
        /// syncs service parameters from the server to local database
        /// </summary>
        protected override void ServiceParametersSync()
        {
            //Nothing to do when synchronized as this device doesn't action/process notifications.
        }

        /// <summary>
        /// syncs screen customizations from the server to local database
        /// </summary>
        protected override void CustomizationSync()
        {
            SynchronizationStatusUpdated(GUIStrings.CustomSettings);
            mLog.Append("CustomizationSync ");
            var dbManager = new CustomizationDb(mDbConnection, mUseServiceDb);

            // Customizations are written before the employee and location relations that refer to
            // them.
            var customizations = DeserializeStreamRequest<List<WcfCustomization>>(
                new WcfDbStreamRequest() { DataType = DbStreamDataTypes.Customization });
            WriteItemsToDbBulk(customizations, dbManager);

            mLog.Append("Employee customizations: ");
            var empRel = DeserializeStreamRequest<List<WcfCustomizationRelation>>(
                new WcfDbStreamRequest() { DataType = DbStreamDataTypes.Employee_Customization });
            dbManager.AddEmployeeRelations(empRel);

            mLog.Append("\nLocation customizations: ");
            var locRel = DeserializeStreamRequest<List<WcfCustomizationRelation>>(
                new WcfDbStreamRequest() { DataType = DbStreamDataTypes.Location_Customization });
            dbManager.AddLocationRelations(locRel);
            mLog.Append("\n");
        }

        /// <summary>
        /// syncs assigned tool list from the server to local database
        /// </summary>
        protected override void AssignedToolsSync()
        {
            SynchronizationStatusUpdated(GUIStrings.AssignedTools);
            mLog.Append("AssignedToolsSync ");

            // Only tools for mJoiningLocationId are requested, unlike the customization requests,
            // which carry no location.
            var assignedTools = DeserializeStreamRequest<List<WcfIdRelation>>(
                DbStreamDataTypes.Assigned_Tools, mJoiningLocationId);
            WriteItemsToDbBulk(assignedTools, new AssignedToolsDb(mDbConnection));
        }
    }
}
