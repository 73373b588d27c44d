/*
 * Handles a device change through the base flow: DeviceUpdater applies it with the udf cache and
 * an empty string argument, and clients get a DeviceUpdateCallback. A DeviceUpdate pending entry
 * keyed by the device's InventoryLocationId is created only when pendDeviceUpdates was true, and
 * GeneratesDevicePendingUpdates reports that same flag.
 */
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
  public class DeviceServiceUpdater : AbstractServiceUpdater
  {
    private readonly WcfDeviceUpdate mUpdate;
    private readonly bool mPendDeviceUpdate;

    public DeviceServiceUpdater(WcfDeviceUpdate update, ToolControlSystem.Interfaces.IUserDefinedFieldCacheProvider udfCache, bool pendDeviceUpdates)
        : base(new DeviceUpdater(update, string.Empty, udfCache, true))
    {
      mPendDeviceUpdate = pendDeviceUpdates;
      mUpdate = update;
    }

    protected override ICallbackUpdate GetPrimaryCallback()
    {
      return new DeviceUpdateCallback( mUpdate );
    }

    protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
    {
      // With the flag false, null makes the base flow skip writing any pending entry.
      if (mPendDeviceUpdate)
      {
        return new WcfPendingUpdate(ToolControlSystem.Enums.PendingUpdateTypes.DeviceUpdate,
        mUpdate.Device.InventoryLocationId, updateTime);  
      }
      return null;
    }

    public override bool GeneratesDevicePendingUpdates => mPendDeviceUpdate;
  }
}
