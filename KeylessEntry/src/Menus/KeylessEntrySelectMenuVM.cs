/*
 * Builds a pick list on the embedded display from the given screen objects. Each choice is wrapped
 * so that picking it may first close the menu and then reports the pick to the caller's callback,
 * while cancelling reports null through the same callback. The display controller is created on
 * Activate and starts at the given index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using GuiShared;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.ViewModels;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace KeylessEntry.Menus;

public class KeylessEntrySelectMenuVM : AbstractDeviceMenuVM<IDeviceInfoBase>
{
    /// <summary>
    /// Kept beyond the constructor so cancel can report through the same callback the choices use.
    /// </summary>
    private readonly Action<IScreenObject> mCallback;
    private readonly int mStartingIndex;

    public KeylessEntrySelectMenuVM(IDeviceInfoBase info, string title, IEnumerable<IScreenObject> choices, Action<IScreenObject> selectedCallback,
        ConditionLocations location, int initialSelectedIndex = 0, Func<IScreenObject, bool> conditionalClose = null)
        :base(info, title, null)
    {
        mStartingIndex = initialSelectedIndex;
        mCallback = selectedCallback;
        mMenuOptionsCollection.AddRange(choices.Select(c => new EmbeddedDisplayMenuWrapper<IScreenObject>(c, b =>
            {
                // With no conditionalClose every pick closes the menu; otherwise only picks for
                // which it returns true. Closing runs before the callback is invoked.
                if (conditionalClose?.Invoke(b) ?? true)
                {
                    OnFinished();
                }

                selectedCallback?.Invoke(b);
            }, info, location)));
    }

    public override void Activate()
    {
        if (mDeviceInfo.EmbeddedDisplay != null && mEmbeddedDisplayController == null)
        {
            // Built only when the device has an embedded display and only once, so later Activate
            // calls reuse the first controller.
            mEmbeddedDisplayController = new EmbeddedDisplayMenuController(mDeviceInfo, UserInstructions, mMenuOptionsCollection, CancelCommand, mStartingIndex);
        }

        base.Activate();
    }

    protected override void CancelCommandExecute()
    {
        base.CancelCommandExecute();
        // Null tells the caller that no choice was made; it is sent after the base cancel
        // handling.
        mCallback?.Invoke(null);
    }
}
