/*
 * Handles a category change through the base flow: CategoryUpdater applies it, clients get a
 * CategoryUpdateCallback carrying the same update, and devices get a CategoryUpdate pending entry
 * keyed by the category's Id.
 */
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
  public class CategoryServiceUpdater : AbstractServiceUpdater
  {
    private readonly WcfCategoryUpdate mUpdate;

    public CategoryServiceUpdater(WcfCategoryUpdate update)
      : base(new CategoryUpdater(update, true))
    {
      mUpdate = update;
    }

    protected override ICallbackUpdate GetPrimaryCallback()
    {
      return new CategoryUpdateCallback(mUpdate);
    }

    protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
    {
      return new WcfPendingUpdate(PendingUpdateTypes.CategoryUpdate, mUpdate.Category.Id, updateTime);
    }
  }
}
