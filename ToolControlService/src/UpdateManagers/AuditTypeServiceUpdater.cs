/*
 * Handles an audit type change through the base flow: AuditTypeUpdater applies it, clients get an
 * AuditTypeUpdateCallback carrying the same update, and devices get an AuditTypeUpdate pending
 * entry keyed by the audit type's Id.
 */
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
  public class AuditTypeServiceUpdater : AbstractServiceUpdater
  {
    private readonly WcfAuditTypeUpdate mUpdate;

    public AuditTypeServiceUpdater(WcfAuditTypeUpdate update)
      : base(new AuditTypeUpdater(update, true))
    {
      mUpdate = update;
    }

    protected override ICallbackUpdate GetPrimaryCallback()
    {
      return new AuditTypeUpdateCallback(mUpdate);
    }

    protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
    {
      return new WcfPendingUpdate(PendingUpdateTypes.AuditTypeUpdate, mUpdate.AuditType.Id, updateTime);
    }
  }
}
