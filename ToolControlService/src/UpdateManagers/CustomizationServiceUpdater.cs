/*
 * Handles a customization change that devices are told about through a CustomizationsUpdate
 * pending entry keyed by the customization's ID. No primary callback is returned, so clients only
 * get the event-log callback, and only when changes were logged.
 */
using System;
using Database.Update;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
  public class CustomizationServiceUpdater : AbstractServiceUpdater
  {
    private readonly WcfCustomizationUpdate mUpdate;

    public CustomizationServiceUpdater(WcfCustomizationUpdate update) : base(new CustomizationUpdater(update))
    {
      mUpdate = update;
    }

    protected override ICallbackUpdate GetPrimaryCallback()
    {
        return null;
    }

    protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
    {
        return new WcfPendingUpdate(PendingUpdateTypes.CustomizationsUpdate, mUpdate.Customization.ID, updateTime);
    }
  }
}
