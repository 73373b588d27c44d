/*
 * Shows a scrollable menu of IMenuButtonProvider items on the embedded display and runs the
 * selected item's command. The constructor lays out the title on one or two top lines, registers
 * with the display manager and draws the menu. UpdateDisplay fills the remaining lines from the
 * current index onward, wrapping, and pushes the shared mDisplayStrings array through the
 * registration. Button presses move the index or run the selected or cancel command, after first
 * offering the press to a parent that claims overrides. On Dispose the registration is released
 * before the parent is told, so the parent redraws once it is active again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common;
using Common.EventAggregator.Events;
using GuiShared.Device.Hardware.Commands;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.ViewModels;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    public class EmbeddedDisplayMenuController : IEmbeddedDisplayController, IDisposable
    {
        #region members

        /// <summary>
        /// Number of top lines used by the title, 1 or 2; menu items start below it.
        /// </summary>
        private int mMenuItemsDisplayOffsetLines;

        protected readonly IDisplayManagerBase mInfo;

        protected List<IMenuButtonProvider> mMenuItems;

        private EmbeddedDisplayManager.Registration mDisplayRegistration;

        private readonly ICommand mMenuCancelCommand;

        private readonly IEmbeddedDisplayController mParentController;

        protected int mCurrentMenuIndex;

        /// <summary>
        /// Lines left for menu items: DisplayLines minus the title lines, e.g. 4 - 2 = 2.
        /// </summary>
        private readonly int mDisplayedMenuLines;

        protected readonly string[] mDisplayStrings;

        #endregion

        #region ctors/intializers

        public EmbeddedDisplayMenuController(IDisplayManagerBase info, string menuTitle, IEnumerable<IMenuButtonProvider> menuOptions,
            ICommand menuCancelCommand = null, int startingIndex = 0, IEmbeddedDisplayController parentController = null, int? overrideTimeoutSeconds = null)
        {
            mInfo = info;
            mParentController = parentController;

            mMenuItems = menuOptions.ToList();
            // An out-of-range starting index falls back to the first item rather than failing.
            if (startingIndex >= 0 && startingIndex < mMenuItems.Count)
            {
                mCurrentMenuIndex = startingIndex;
            }
            else
            {
                mCurrentMenuIndex = 0;
            }

            mMenuCancelCommand = menuCancelCommand;

            // Without an embedded display, or with fewer than 2 lines, nothing is registered, no
            // login subscription is made and mDisplayStrings stays null.
            if (info.EmbeddedDisplay != null)
            {
                if (info.EmbeddedDisplay.DisplayLines < 2)
                {
                    Log.Write(Log.Type.Exception,
                        $"Embedded display menu not supported for DisplayLines = {info.EmbeddedDisplay.DisplayLines}");
                }
                else
                {
                    //create an array (so we don't have to clear / update the whole display each time we display the menu).
                    //basically, we have to clear out the top line (menu title), the first line of menu items (if there's room)
                    mDisplayStrings = new string[info.EmbeddedDisplay.DisplayLines];
                    for (int i = 0; i < mDisplayStrings.Length; i++)
                    {
                        mDisplayStrings[i] = string.Empty;
                    }

                    // A child menu reserves 3 characters at the end of the title line: a space
                    // plus the left and right arrow glyphs.
                    string menuTitleEndStr = mParentController != null ? " " + info.EmbeddedDisplay.LeftArrow + info.EmbeddedDisplay.RightArrow : null;

                    if (menuTitle.Length > (info.EmbeddedDisplay.DisplayColumns - (menuTitleEndStr?.Length ?? 0)))
                    {
                        mMenuItemsDisplayOffsetLines = 2;
                    }
                    else
                    {
                        mMenuItemsDisplayOffsetLines = 1;
                    }

                    mDisplayedMenuLines = info.EmbeddedDisplay.DisplayLines - mMenuItemsDisplayOffsetLines;

                    mDisplayStrings[0] = info.EmbeddedDisplay.TrimLineToFit(menuTitle, menuTitleEndStr);

                    if (mMenuItemsDisplayOffsetLines > 1)
                    {
                        mDisplayStrings[1] = info.EmbeddedDisplay.TrimLineToFit(
                            menuTitle.Substring(info.EmbeddedDisplay.DisplayColumns - (menuTitleEndStr?.Length ?? 0)),null);
                    }

                    mDisplayRegistration = info.EmbeddedDisplay.RegisterForControl(this);

                    UpdateDisplay();

                    // Redrawing after login re-evaluates each item's CanExecute and therefore its
                    // lock glyph.
                    mInfo.EventManager.GetEvent<Events.LogInCompleteEvent>().Subscribe(OnLogInComplete, ThreadOption.BackgroundThread, true);
                }
            }

        }

        public virtual void Dispose()
        {
            mInfo.EventManager.GetEvent<Events.LogInCompleteEvent>().Unsubscribe(OnLogInComplete);

            if (mDisplayRegistration != null)
            {
                mDisplayRegistration.Dispose();
                mDisplayRegistration = null;
            }

            mParentController?.ChildClosing();
        }

        public void ChildClosing()
        {
            UpdateDisplay();
        }

        private void OnLogInComplete(LogInCompleteData data)
        {
            UpdateDisplay();
        }

        #endregion

        #region get\set properties

        public bool OverridesButtonPress => false;
        #endregion


        #region methods

        protected void UpdateDisplay()
        {
            int numMenuItems = mMenuItems.Count;
            if (numMenuItems > 0)
            {
                // numItemsDisplayed counts down so each item appears at most once; once all items
                // are shown, the remaining lines get only their prefix.
                int numItemsDisplayed = mMenuItems.Count;
                int menuItemsIndex = mCurrentMenuIndex;

                // Example with 3 menu lines and items A, B, C at index 2: the lines read C, A, B.
                // With only item A they read A followed by two blank lines.
                for (int i = 0; i < mDisplayedMenuLines; i++)
                {
                    mDisplayStrings[i+ mMenuItemsDisplayOffsetLines] = mInfo.EmbeddedDisplay.TrimLineToFit(
                        GetMenuLinePrefix(i) + ((numItemsDisplayed-- > 0)
                        ? FormatMenuItemForDisplay(mMenuItems[menuItemsIndex++])
                        : ""), null);

                    if (menuItemsIndex > (mMenuItems.Count - 1))
                    {
                        menuItemsIndex = 0;
                    }
                }
            }
            else
            {
                mDisplayStrings[1] = "   " + ToolControlSystem.LocalizedText.GUIStrings.NoneAvailable;
            }

            // The same array is sent every time, and the registration keeps that reference as its
            // last request.
            mDisplayRegistration?.SetTextRequest(mDisplayStrings);
        }

        private string GetMenuLinePrefix(int menuLineIndex)
        {
            // The last menu line gets the up/down hint and the first line gets the select marker
            // for the item OK would run. When only one menu line exists, the last-line check wins
            // and the select marker is not shown.
            if (menuLineIndex == (mDisplayedMenuLines - 1))
            {
                return mInfo.EmbeddedDisplay.UpArrow.ToString() + mInfo.EmbeddedDisplay.DownArrow.ToString() + " ";
            }
            else if (menuLineIndex == 0)
            {
                return " " + mInfo.EmbeddedDisplay.SelectIcon.ToString() + " ";
            }
            else
            {
                return "   ";
            }
        }

        private string FormatMenuItemForDisplay(IMenuButtonProvider menuItem)
        {
            // Items whose command cannot execute are shown with the lock glyph in front; pressing
            // OK on such an item does nothing.
            if (!menuItem.SelectCommand.CanExecute(null))
            {
                return mInfo.EmbeddedDisplay.LockIcon + menuItem.ShortDisplayName;
            }
            else
            {
                return menuItem.ShortDisplayName;
            }
        }

        public virtual bool OnButtonPressed(EmbeddedDisplayButtons button)
        {
            bool consumed = false;
            // The parent sees the press first only if it claims OverridesButtonPress; if the
            // parent consumes it, this menu ignores it.
            if (mParentController?.OverridesButtonPress ?? false)
            {
                consumed = mParentController.OnButtonPressed(button);
                if (consumed)
                {
                    return true;
                }
            }

            if (mDisplayRegistration != null)
            {   //don't do anything if we don't have displayed menu.
                switch (button)
                {
                    case EmbeddedDisplayButtons.BottomArrow:
                        consumed = true;
                        mCurrentMenuIndex++;
                        if (mCurrentMenuIndex > (mMenuItems.Count - 1))
                        {   //wrap if we're at the bottom.
                            mCurrentMenuIndex = 0;
                        }
                        UpdateDisplay();
                        break;
                    case EmbeddedDisplayButtons.TopArrow:
                        consumed = true;
                        // Down wraps from the last item to 0 and Up wraps from 0 to the last. For
                        // an empty menu, Up leaves the index at -1, which the range check under
                        // OkButton covers.
                        mCurrentMenuIndex--;
                        if (mCurrentMenuIndex < 0)
                        {   //wrap if we're at the top.
                            mCurrentMenuIndex = (mMenuItems.Count - 1);
                        }
                        UpdateDisplay();
                        break;
                    case EmbeddedDisplayButtons.OkButton:
                        consumed = true;
                        // OK counts as consumed even when the range check or CanExecute stops the
                        // command; the item itself is passed as the command parameter.
                        if (mCurrentMenuIndex >= 0 && mCurrentMenuIndex < mMenuItems.Count)
                        {
                            var menuItem = mMenuItems[mCurrentMenuIndex];
                            if (menuItem.SelectCommand.CanExecute(null))
                            {
                                menuItem.SelectCommand.Execute(menuItem);
                            }
                        }

                        break;
                    case EmbeddedDisplayButtons.CancelButton:
                        consumed = true;
                        mMenuCancelCommand?.Execute(null);
                        break;
                    // Left and right arrows are not consumed here, so the caller sees false.
                    case EmbeddedDisplayButtons.LeftArrow:
                        break;
                    case EmbeddedDisplayButtons.RightArrow:
                        break;
                }
            }

            return consumed;
        }

        public void UpdateTopLine(string newTitle)
        {
            mDisplayStrings[0] = mInfo.EmbeddedDisplay.TrimLineToFit(newTitle);
            UpdateDisplay();
        }

        #endregion
    }

}
