/*
 * Handles an automation change through the base flow: AutomationUpdater applies it, clients get an
 * AutomationUpdateCallback carrying the same object, and devices get an AutomationUpdate pending
 * entry keyed by the automation's Id.
 */
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
  public class AutomationServiceUpdater : AbstractServiceUpdater
  {
    private readonly WcfAutomation mUpdate;

    public AutomationServiceUpdater(WcfAutomation update) : base(new AutomationUpdater(update))
    {
      mUpdate = update;
    }

    protected override ICallbackUpdate GetPrimaryCallback()
    {
        return new AutomationUpdateCallback(mUpdate);
    }

    protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
    {
      return new WcfPendingUpdate(PendingUpdateTypes.AutomationUpdate, mUpdate.Id, updateTime);
    }
  }
}
