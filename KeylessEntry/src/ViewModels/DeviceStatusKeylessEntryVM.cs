/*
 * Shows up to the ten most recent status entries of the device's tool, newest first, as rows of a
 * paged list on the embedded display. Statuses are loaded once in the constructor, and a reload
 * follows each tool update event that names this tool, routed through a throttler with a 2000
 * interval. OnFinished unsubscribes from the event and disposes the list controller and the
 * throttler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using GuiShared;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Events;
using GuiShared.ViewModels;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace KeylessEntry.ViewModels;

internal class DeviceStatusKeylessEntryVM : AbstractStandardDeviceOverlayBaseVM
{
    private EmbeddedDisplayPagedListController<WcfToolStatusDisplay> mEmbeddedDisplay;
    private Throttler mThrottler;
    private readonly IDeviceInfoBase mDeviceInfo;

    public DeviceStatusKeylessEntryVM(IDeviceInfoBase deviceInfo, IEmbeddedDisplayController parentDisplayController)
        : base(GUIStrings.DeviceStatusTitle, deviceInfo)
    {
        mDeviceInfo = deviceInfo;
        SystemInfo = deviceInfo.IdAndTimeStamp();

        // The first load runs here, so the paged list controller below is built on the loaded
        // statuses; later reloads go through the throttler.
        UpdateDisplayInner();

        if (mDeviceInfo.EmbeddedDisplay != null)
        {
            // Created only when the device has an embedded display; the list starts at index 0.
            mEmbeddedDisplay = new EmbeddedDisplayPagedListController<WcfToolStatusDisplay>(mDeviceInfo, GUIStrings.DeviceStatusTitle, DeviceStatuses, FormatItemForDisplay, CancelCommand, 0, parentDisplayController, "  OK");
        }
        
        // Must be matched by the Unsubscribe in OnFinished, or the event manager keeps calling
        // this view after it is finished.
        mDeviceInfo.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdateEvent);
    }

    public string SystemInfo { get; private set; }

    private string[] FormatItemForDisplay(WcfToolStatusDisplay item)
    {
        // Three display fields per row: status abbreviation, prefixed with "!" when its behavior
        // is Error; employee name or empty; date applied in local time. Example: an Error status
        // abbreviated "LCK" shows as "!LCK".
        return
            [
                $"{(item.StatusType.Behavior == ToolControlSystem.Enums.StatusTypeBehaviors.Error ? "!" : string.Empty)}{item.StatusType.AbbrevText}",
                item.Employee != null ? item.Employee.DisplayName : string.Empty,
                EmbeddedDisplayController.FormatDateTimeLocal(item.ToolStatus.DateApplied)
        ];
    }

    protected override void OnFinished()
    {
        // Unsubscribed first so no update can start a reload while the controller and throttler
        // are being disposed.
        mDeviceInfo.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdateEvent);

        mEmbeddedDisplay?.Dispose();
        mThrottler?.Dispose();
        base.OnFinished();
    }

    public List<WcfToolStatusDisplay> DeviceStatuses { get; set; }

    private void OnToolUpdateEvent(List<int> toolIds)
    {
        // Updates are ignored when the device has no tool id or the event's list does not contain
        // it.
        if (mDeviceInfo.Device?.ToolId != null && toolIds.Contains(mDeviceInfo.Device.ToolId.Value))
        {
            UpdateDisplay();
        }
    }

    private void UpdateDisplay()
    {
        // Created on the first matching update, so a view that never gets one never creates a
        // throttler.
        if (mThrottler == null)
        {
            mThrottler = new Throttler(UpdateDisplayInner, 2000);
        }

        mThrottler.RequestAction();
    }

    private void UpdateDisplayInner()
    {
        // The whole load runs inside the exception display handler, tagged with the
        // DeviceStatusVM_SetPropertyValues location.
        ExceptionHelper.ExceptionDisplayHandler(ToolControlSystem.Enums.ConditionLocations.DeviceStatusVM_SetPropertyValues, mDeviceInfo, () =>
        {
            var settings = mDeviceInfo.Device;
            using var context = mDeviceInfo.DatabaseContextFactory();
            var toolStatuses =
                context.WcfToolStatus.Where(x => x.ToolID == settings.ToolId)
                    .OrderByDescending(x => x.DateApplied)
                    .Take(10)
                    .ToList();
            // Status types come from the shared cache, while all employees are read once so each
            // per-status lookup runs in memory.
            var statusTypes = WcfCache.WcfStatusTypes;
            var employees = context.Employees.ToList();

            // A new list on every reload rather than clearing the old one.
            DeviceStatuses = [];

            foreach (var status in toolStatuses)
            {
                var statusType = statusTypes.FirstOrDefault(st => st.Id == status.StatusID);

                // Statuses whose type is missing from the cache are skipped, so fewer than ten
                // rows can appear.
                if (statusType != null)
                {
                    var item = new WcfToolStatusDisplay { StatusType = statusType, ToolStatus = status };
                    if (status.EmployeeID.HasValue)
                    {
                        // Left null when no employee matches, which gives an empty name field.
                        item.Employee = employees.SingleOrDefault(e => e.Id == status.EmployeeID);
                    }
                    DeviceStatuses.Add(item);
                }
            }
            // The paged list controller keeps its own copy, so a reload hands it the new list.
            mEmbeddedDisplay?.ListUpdated(DeviceStatuses);
        });
    }
}
