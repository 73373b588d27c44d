/*
 * Handles a certification change through the base flow: CertificationUpdater applies it, clients
 * get a CertificationUpdateCallback carrying the same object, and devices get a
 * CertificationUpdate pending entry keyed by the certification's Id.
 */
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
  public class CertificationServiceUpdater : AbstractServiceUpdater
  {
    private WcfCertification mUpdate;

    public CertificationServiceUpdater(WcfCertification update) : base(new CertificationUpdater(update))
    {
      mUpdate = update;
    }

    protected override ICallbackUpdate GetPrimaryCallback()
    {
      return new CertificationUpdateCallback(mUpdate);
    }

    protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
    {
      return new WcfPendingUpdate(PendingUpdateTypes.CertificationUpdate, mUpdate.Id, updateTime);
    }
  }
}
