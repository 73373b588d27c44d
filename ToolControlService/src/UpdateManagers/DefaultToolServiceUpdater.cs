/*
 * Handles a list of default tools through the base flow: DefaultToolUpdater applies them and
 * clients get a DefaultToolUpdateCallback with the list and an empty pending-update list. No
 * device pending entry is created, although GeneratesDevicePendingUpdates keeps the inherited
 * true.
 */
using System;
using System.Collections.Generic;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
  public class DefaultToolServiceUpdater : AbstractServiceUpdater
  {
    private readonly List< WcfDefaultTool > mUpdateList;

    public DefaultToolServiceUpdater( List< WcfDefaultTool> updateList ) : base(new DefaultToolUpdater(updateList, true))
    {
      mUpdateList = updateList;
    }

    protected override ICallbackUpdate GetPrimaryCallback()
    {
      return new DefaultToolUpdateCallback(mUpdateList, new List<WcfPendingUpdate>(0));
    }

    protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
    {
      return null;
    }
  }
}
