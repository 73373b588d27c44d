/*
 * Stores a batch of event logs sent by a device and queues one EventLogsUpdateCallback carrying
 * all of them. It implements IUpdateManager rather than the service updater interface, so
 * ManageUpdate takes only a connection. RecordedEvents is always a new empty collection, and
 * GetPreviousInfo returns fixed text.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using System.Collections.ObjectModel;
using System;

namespace ToolControlService.UpdateManagers
{
  public class DeviceEventLogManager : IUpdateManager
  {
    private readonly List<WcfEventLog> mUpdate;
    private readonly List<ICallbackUpdate> mCallbacks = new List<ICallbackUpdate>();


    public DeviceEventLogManager(List<WcfEventLog> update)
    {
      mUpdate = update;
    }

    public string GetUpdateInfo()
    {
      if (mUpdate != null)
      {
        StringBuilder info = new StringBuilder();
        // For example, two events give a header line "2 events:" followed by one LogInfo line for
        // each event.
        info.AppendLine(string.Format("{0} events:", mUpdate.Count));
        mUpdate.ForEach(t => info.AppendLine(t.LogInfo()));
        return info.ToString();
      }
      else
      {
        return "(Empty)";
      }
    }

    public string GetPreviousInfo()
    {
      return "Not Valid";
    }

    public ReadOnlyCollection<WcfEventLog> RecordedEvents { get { return new ReadOnlyCollection<WcfEventLog>(new List<WcfEventLog>( 0 ) ); } }

    /// <summary>
    /// Read-only view over the internal list, so callers see callbacks added by later ManageUpdate
    /// calls.
    /// </summary>
    public ReadOnlyCollection<ICallbackUpdate> Callbacks => mCallbacks.AsReadOnly( );

    public void ManageUpdate(DbConnection dbConnection)
    {
      // this needs to be done after performing any device updates
      var dbCtrl = new Database.Update.EventLogDb(dbConnection, true);
      foreach (var eventLog in mUpdate)
      {
        dbCtrl.AddEventLog(eventLog);
      }

      // The callback is added even for an empty list, and each ManageUpdate call appends another
      // one.
      mCallbacks.Add( new EventLogsUpdateCallback( mUpdate.ToArray( ) ) );
    }
  }
}
