/*
 * Handles a list of compartment updates through the base flow. CompartmentUpdater applies them and
 * clients get one CompartmentUpdateCallback for the whole list. No device pending entry is
 * created, and GeneratesDevicePendingUpdates reports false to match.
 */
using System;
using System.Collections.Generic;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
  public class CompartmentServiceUpdater : AbstractServiceUpdater
  {
    private readonly List<WcfCompartmentUpdate> mUpdate;

    public CompartmentServiceUpdater(List<WcfCompartmentUpdate> update) : base(new CompartmentUpdater(update, true))
    {
      mUpdate = update;
    }

    public override bool GeneratesDevicePendingUpdates { get { return false; } }

    protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
    {
      return null;
    }

    protected override ICallbackUpdate GetPrimaryCallback()
    {
      return new CompartmentUpdateCallback(mUpdate);
    }
  }
}
