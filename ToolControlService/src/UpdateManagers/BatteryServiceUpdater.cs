/*
 * Stores a list of batteries for one device location, and ManageUpdate only runs BatteryUpdater's
 * database update. Because the base flow is overridden, no pending update, change log, event log
 * or callback is produced, and the two null-returning hooks are never called. AlwaysWriteLogs is
 * false.
 */
using System;
using System.Collections.Generic;
using Database.ChangeLogging;
using Common.EventAggregator;
using ToolControlSystem.Wcf;
using Common;
using ToolControlService.CallbackUpdates;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
  public class BatteryServiceUpdater : AbstractServiceUpdater
  {
    public BatteryServiceUpdater(List<WcfBattery> update, int deviceLocationId) : base(new BatteryUpdater(update, deviceLocationId))
    {
    }

    public override bool AlwaysWriteLogs
    {
        get { return false; }
    }
    //=============================================================================================
    public override void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
    {
      mUpdater.ManageUpdate(logInfo);
    }

    protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
    {
        return null;
    }

    protected override ICallbackUpdate GetPrimaryCallback()
    {
        return null;
    }
  }
}
