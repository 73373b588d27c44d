/*
 * Handles an update to one kind of record in stages. It checks the update against the local
 * database, sends it to the service, applies it to the local database inside a transaction, and
 * then fires a GUI event chosen by the subclass. Event-log rows can optionally be written and
 * published along the way. Subclasses supply the database update manager, the service call, the
 * event and a condition location. The base class caches the manager and drops it after each
 * service call, so it is rebuilt from whatever the service returned. Local applies through one
 * closed generic type are serialized on one static lock.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using Common;
using Common.EventAggregator;
using Database;
using Database.ChangeLogging;
using Database.Update;
using System.Data.Common;
using Database.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    public abstract class AbstractGuiUpdater : AbstractGuiUpdater<IDisplayManagerBase>, IGuiUpdaterManager
    {
    }

    public abstract class AbstractGuiUpdater<T>  : IGuiUpdaterManager<T> where T : IDisplayManagerBase
    {
        /// <summary>
        /// A static field in a generic class exists once per closed type, so every updater deriving
        /// from the non-generic AbstractGuiUpdater shares this single lock.
        /// </summary>
        private static readonly object mLockObject = new object();

        private IDbUpdateManager mUpdater = null;
        public abstract ConditionLocations ConditionLocation { get; }

        protected abstract void FireEvents(IEventAggregator eventAggregator);
        protected abstract IDbUpdateManager GetUpdater();
        protected abstract void InternalUpdateToService(T info);
        public string GetUpdateInfo()
        {
            return Updater.GetUpdateInfo();
        }

        public string GetUpdateType()
        {
            return Updater.GetUpdateType();
        }

        public string GetPreviousInfo()
        {
            return Updater.GetPreviousInfo();
        }

        /// <summary>
        /// The manager is built lazily on first use and reused until SendUpdateToService clears it.
        /// The null check itself is not taken under any lock.
        /// </summary>
        private IDbUpdateManager Updater
        {
            get
            {
                if (mUpdater == null)
                {
                    mUpdater = GetUpdater();
                }
                return mUpdater;
            }
        }

        /// <summary>
        /// The connection is opened inside the TransactionScope so the update and the event-log
        /// inserts commit together. Complete is reached only if nothing threw; otherwise disposing
        /// the scope rolls everything back and nothing is published. FireEvents runs after the lock
        /// is released.
        /// </summary>
        public virtual void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator, bool saveEventLogs = true)
        {
            lock (mLockObject)
            {
                List<WcfEventLog> eventLogs = null;
                using (var ts = new TransactionScope())
                {
                    using (DbConnection conn = logInfo.DbConnectionString.GetDbConnection())
                    {
                        conn.Open();
                        logInfo.DbConnection = conn;

                        eventLogs = ManageUpdate(logInfo, saveEventLogs);
                    }
                    ts.Complete();
                }
                // When saveEventLogs is false, eventLogs is still null, so this guard also keeps
                // ToArray away from a null list.
                if (saveEventLogs)
                {
                    eventAggregator.GetEvent<Events.EventUpdateEvent>().Publish(eventLogs.ToArray());
                }
            }

            FireEvents(eventAggregator);
        }

        /// <summary>
        /// Expects logInfo.DbConnection to be open already. The event-log rows are written on that
        /// same connection, and null is returned when logging is off.
        /// </summary>
        protected List<WcfEventLog> ManageUpdate(LogInfo logInfo, bool saveEventLogs)
        {
            List<WcfEventLog> eventLogs = null;
            Updater.ManageUpdate(logInfo);

            if (saveEventLogs)
            {
                eventLogs = Updater.LogChanges(logInfo);

                var eventLogDb = new EventLogDb(logInfo.DbConnection);
                eventLogDb.AddEventLogs(eventLogs);
            }

            return eventLogs;
        }

        /// <summary>
        /// Validation reads the manager built from pre-service data. SendUpdateToService then
        /// clears it, so ManageUpdate applies a manager rebuilt from the service's reply. The
        /// LogInfo carries employee id -1.
        /// </summary>
        public virtual LogInfo Execute(T info)
        {
            ValidateUpdate(info);
            SendUpdateToService(info);
            var logInfo = new LogInfo(info.DbConnectionString, -1, DateTime.UtcNow);
            ManageUpdate(logInfo, info.EventManager,
                false); // we don't need to log to the eventlog here because it will be saved in left database by direct call to updatemanager
            return logInfo;
        }

        public void SendUpdateToService(T info)
        {
            info.ServiceWrapper.TryServiceOp_Exception(ConditionLocation, () => InternalUpdateToService(info));
            mUpdater = null; // forces updater to reinitialize with current data from the service
        }

        public virtual List<ValidationError> Validate(LogInfo logInfo)
        {
            return Updater.Validate(logInfo);
        }

        /// <summary>
        /// Uses its own connection with employee id -1 and no transaction. A list holding at least
        /// one error becomes a ToolControlValidationException tagged with the manager's own
        /// condition location, not this class's ConditionLocation.
        /// </summary>
        public void ValidateUpdate(System.Data.Common.DbConnectionStringBuilder dbConnectionString)
        {
            using (DbConnection conn = dbConnectionString.GetDbConnection())
            {
                conn.Open();
                LogInfo logInfo = new LogInfo(conn, -1, DateTime.UtcNow);
                List<ValidationError> valErrors = Validate(logInfo);
                if (valErrors.Count > 0)
                {
                    throw new ToolControlValidationException(Updater.ConditionLocation, valErrors);
                }
            }
        }

        public void ValidateUpdate(IDisplayManagerBase info)
        {
            ValidateUpdate(info.DbConnectionString);
        }

        protected int? GetDeviceLoggedInEmployeeIdOverride(IDisplayManagerBase info)
        {
            // This handles updaters that spawn multiple employee updates.  This way each updater, using the same loginfo,
            // doesnt overwrite the device logged in employee.  It has to be the first employee set in the method.  Useful in multi updaters.
            return info.GuiType == GuiTypes.Service ? null : (int?)info.CurrentEmployee.Id;
        }
    }
}
