/*
 * Extends the multi-button dialog so that, besides picking a button, a badge scan from an employee
 * holding the override permission at the given location closes the dialog and reports that
 * employee's id. Activate turns on user scanning, sets the scan-ignore flag and subscribes to scan
 * events on a background thread, and OnFinished undoes all three before the base teardown. A scan
 * and a button choice share the base class's selection lock and flag, so whichever comes first
 * wins and the other is dropped.
 */
using System;
using System.Collections.Generic;
using Common;
using Common.EventAggregator.Events;
using GuiShared.Device;
using GuiShared.Device.Employees;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    /// <summary>
    /// This opens up a multiple choice dialog with the additional feature that the scanner is made available to anyone who scans
    /// an authorized employee badge.
    /// </summary>
    public class DialogMultiButtonBadgeOverrideVM : DialogMultiButtonVM
    {
        private IDeviceInfoBase mDeviceInfo;
        private readonly Permissions mOverridePermission;
        private readonly int mLocationCheckId;   // used at the TLD/Delivery Station, where the permission used depends on whether we are delivering inside or outside the building
        private readonly Action<int> mOverrideCallback;

        public DialogMultiButtonBadgeOverrideVM(IDeviceInfoBase info, string question, List<ScreenObjectSelectorDisplay> choices, 
            Permissions overridePermission, int locationCheckId, Action<int> overrideCallback,
            bool allowCancel = true, Action cancelledCallback = null, int inactivityTimeoutSeconds = 0) 
            : base(info, question, choices, allowCancel, cancelledCallback, inactivityTimeoutSeconds)
        {
            mDeviceInfo = info;
            mOverridePermission = overridePermission;
            mLocationCheckId = locationCheckId;
            mOverrideCallback = overrideCallback;
        }
        public override void Activate()
        {
            // Scan events are switched on before the base activation, and OnFinished switches them
            // off in reverse.
            Info.EventManager.GetEvent<Events.UserScanRequestEvent>().Publish(true);
            Info.EventManager.GetEvent<Events.UserScanIgnoreEvent>().Publish(true);
            Info.EventManager.GetEvent<Events.UserScanReceivedEvent>().Subscribe(OnUserScanReceived, ThreadOption.BackgroundThread, true);
            base.Activate();
        }

        protected override void OnFinished()
        {
            Info.EventManager.GetEvent<Events.UserScanReceivedEvent>().Unsubscribe(OnUserScanReceived);
            Info.EventManager.GetEvent<Events.UserScanRequestEvent>().Publish(false);
            Info.EventManager.GetEvent<Events.UserScanIgnoreEvent>().Publish(false);
            base.OnFinished();
        }

        private void OnUserScanReceived(UserScanData request)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.DialogMultiButtonBadgeOverrideVM_OnUserScanReceived, Info,
                () => {
                    // Checks the permission against mLocationCheckId rather than the device's own
                    // location.
                    bool success = BadgeScanHelpers.BadgePermissionCheck(mDeviceInfo, request, mLocationCheckId, mOverridePermission, out var employee);
                    if (success)
                    {
                        lock(mSelectionLock)
                        {
                            if(mSelectionMade)
                            {
                                return;
                            }
                            mSelectionMade = true;
                        }
                        // Finishes before the callback, so the dialog and its scan subscription
                        // are torn down before the caller reacts, and no button command runs.
                        OnFinished();
                        mOverrideCallback?.Invoke(employee.Id);
                    }
                    else
                    {
                        // A failed badge check only plays an error sound; the dialog stays open
                        // for another scan or choice.
                        Info.EventManager.GetEvent<Events.SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Error));
                    }
                });
        }
    }
}
