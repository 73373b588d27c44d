/*
 * Wraps a database update manager and, once it has applied a change, queues a device pending
 * update, writes the change's event logs and collects callbacks for clients. Subclasses supply the
 * database updater through the constructor and answer two hooks: the pending update for a given
 * time and the primary callback. Either hook may return null to skip that step. The type, info and
 * validation members pass straight through to the wrapped updater. ManageUpdate fixes the order:
 * database update, pending update, event logs, callbacks, then PerformSpecialTasks.
 */
using System.Collections.Generic;
using System.Data.Common;
using Common.EventAggregator;
using Common;
using Database.ChangeLogging;
using Database.UpdateManagers;
using Database.Update;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using Database.Getters;
using ToolControlSystem.Interfaces;
using Database.Validators;
using ToolControlSystem.Enums;

namespace ToolControlService.UpdateManagers
{
  public abstract class AbstractServiceUpdater
        : IServiceUpdateManager
  {
        /// <summary>
        /// Set once by the constructor; the public ManageUpdate and the type, info and validation
        /// members all go through it.
        /// </summary>
        protected IDbUpdateManager mUpdater;

        protected abstract ICallbackUpdate GetPrimaryCallback();

        protected abstract WcfPendingUpdate GetPendingUpdate( System.DateTime updateTime);

        /// <summary>
        /// Filled during ManageUpdate and never cleared here, so running ManageUpdate twice on one
        /// instance appends a second set of callbacks.
        /// </summary>
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>( );

        //==========================================================================================
        protected AbstractServiceUpdater( IDbUpdateManager updater)
        {
            mUpdater = updater;
        }

        //==========================================================================================
        public virtual bool AlwaysWriteLogs
        {
            get { return true; }
        }

        //==========================================================================================
        public string GetUpdateType()
        {
            return mUpdater.GetUpdateType();
        }

        //==========================================================================================
        public string GetUpdateInfo()
        {
            return mUpdater.GetUpdateInfo();
        }

        //==========================================================================================
        public string GetPreviousInfo()
        {
            return mUpdater.GetPreviousInfo();
        }

        //==========================================================================================
        public virtual bool GeneratesDevicePendingUpdates { get { return true; } }

        //==========================================================================================
        public virtual List<ValidationError> Validate( LogInfo logInfo )
        {
          return mUpdater.Validate(logInfo);
        }

        //==========================================================================================
        protected virtual void PerformSpecialTasks(IEventAggregator eventAggregator, LogInfo info)
        {
          // No-op hook; overrides run extra work at the very end of ManageUpdate, after all
          // callbacks have been queued.
          return;
        }

        //==========================================================================================
        public virtual void ManageUpdate( LogInfo logInfo, IEventAggregator eventAggregator = null )
        {
          ManageUpdate(mUpdater, logInfo, eventAggregator);
        }

        //==========================================================================================
        protected void ManageUpdate( IDbUpdateManager updater, LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
          // The change is applied first, so the pending update, change logs and callbacks built
          // below all follow the stored state.
          updater.ManageUpdate( logInfo );

          // The log time stamps the pending update; a null result from the subclass means no
          // pending entry is written for devices.
          WcfPendingUpdate pendingUpdate = GetPendingUpdate( logInfo.LogTime );
          if( pendingUpdate != null )
          {
            new PendingUpdateDb( logInfo.DbConnection ).UpdateForActiveDevices( pendingUpdate );
          }

          // this needs to be done after performing any device updates
          List<WcfEventLog> eventLogs = updater.LogChanges( logInfo );
          // Only the logs returned by LogChanges are written to the database; the recorded events
          // appended after the loop go into the callback and are not stored here.
          EventLogDb      dbCtrl    = new EventLogDb( logInfo.DbConnection, true );
          foreach( var eventLog in eventLogs )
          {
            dbCtrl.AddEventLog( eventLog );
          }

          eventLogs.AddRange( updater.RecordedEvents );

          // The primary callback is queued before the event-log callback, so clients receive them
          // in that order.
          ICallbackUpdate primaryCallback = GetPrimaryCallback();
          if( primaryCallback != null )
          {
            Callbacks.Add( primaryCallback );
          }

          // The event-log callback is only added when there is at least one change log or recorded
          // event; for example, zero change logs and zero recorded events add nothing.
          if( eventLogs.Count > 0 )
          {
            Callbacks.Add( new EventLogsUpdateCallback( eventLogs.ToArray( ) ) );
          }
      
          PerformSpecialTasks(eventAggregator, logInfo);
        }
  }
}
