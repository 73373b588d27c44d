using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    public class EmbeddedDisplayPagedListController<T> : IEmbeddedDisplayController, IDisposable
    {
        #region members

        private readonly string mTitle;
        private readonly string mEmptyListMessage;
        private IDisplayManagerBase mInfo;

        private IEmbeddedDisplayController mParentController;

        private EmbeddedDisplayManager.Registration mDisplayRegistration;

        private Func<T,string[]> mFormatCallback;

        private List<T> mItems;
        private int mItemIndex;
        private bool mSupportsScrolling;
        private ICommand mCancelCommand;

        private string[] mDisplayStrings;
        private string[] mEndCapStrings;

        private readonly object mDisplayLock = new object();

        private int mLockedDisplayLines = 1;
        #endregion


        #region ctors / initializers

        public EmbeddedDisplayPagedListController(IDisplayManagerBase info, string title, IEnumerable<T> items, Func<T,string[]> formatCallback, ICommand cancelCommand,
            int startingIndex = 0 , IEmbeddedDisplayController parentController = null, string emptyListMessage = null)
        {
            mInfo = info;
            mCancelCommand = cancelCommand;
            mFormatCallback = formatCallback;
            mParentController = parentController;
            mTitle = title;
            mEmptyListMessage = emptyListMessage ?? ("  (No Items)");

            mItems = items.ToList();
            // A bad starting index falls back to 0; the warning is skipped for an empty list,
            // where any index is out of range.
            if (startingIndex < 0 || startingIndex > (mItems.Count - 1))
            {
                if (mItems.Count > 0)
                {
                    Log.Write(Log.Type.Warning, $"Starting index of {startingIndex} outside valid range");
                }
                mItemIndex = 0;
            }
            else
            {
                mItemIndex = startingIndex;
            }

            // Setup must run before registering, since UpdateDisplay reads mDisplayStrings and
            // mEndCapStrings.
            Setup();
            
            mDisplayRegistration = mInfo.EmbeddedDisplay.RegisterForControl(this);
            UpdateDisplay();
        }

        public void Dispose()
        {
            

            if (mDisplayRegistration != null)
            {
                mDisplayRegistration.Dispose();
                mDisplayRegistration = null;
            }

            mParentController?.ChildClosing();
        }


        /// <summary>
        /// Replacing the list resets to the first item and rebuilds the layout, so the scroll
        /// arrows appear or vanish with the new count.
        /// </summary>
        public void ListUpdated(IEnumerable<T> newList)
        {
            lock(mDisplayLock)
            { 
                mItems = newList.ToList();
                mItemIndex = 0;
                Setup();
                UpdateDisplay();
            }
        }
        #endregion


        #region get/Set properties

        public void ChildClosing()
        {
            UpdateDisplay();
        }

        public bool OverridesButtonPress => false;
        #endregion


        #region methods

        private void Setup()
        {
            // Scrolling, and with it the arrow endcaps, needs at least two items.
            mSupportsScrolling = (mItems.Count > 1);

            mDisplayStrings = new string[mInfo.EmbeddedDisplay.DisplayLines];
            mEndCapStrings = new string[mInfo.EmbeddedDisplay.DisplayLines];
            int i = 0;
            mEndCapStrings[i++] = mCancelCommand != null ? " " + "X" : string.Empty;
            if (mSupportsScrolling)
            {
                if (mInfo.EmbeddedDisplay.DisplayLines < 3)
                {
                    // A scrolling list needs lines for the title, up and down endcaps; fewer than
                    // 3 lines throws here, from the constructor or from ListUpdated.
                    throw new NotSupportedException("Assuming at least 3 lines available");
                }

                mEndCapStrings[i++] = " " + mInfo.EmbeddedDisplay.UpArrow;
                mEndCapStrings[i++] = " " + mInfo.EmbeddedDisplay.DownArrow;
            }
            // Endcaps left unset stay null, which TrimLineToFit treats like an empty string.
            for (int j = i; j < mInfo.EmbeddedDisplay.DisplayLines; j++)
            {
                mEndCapStrings[j++] = string.Empty;
            }

            i = 0;
            mDisplayStrings[i] = mInfo.EmbeddedDisplay.TrimLineToFit(mTitle, mEndCapStrings[i]);
            i++;

            if (mItems.Count == 0)
            {
                mDisplayStrings[i] = mInfo.EmbeddedDisplay.TrimLineToFit(mEmptyListMessage, mEndCapStrings[i]);
                i++;
            }

            while (i < mDisplayStrings.Length)
            {
                mDisplayStrings[i] = mInfo.EmbeddedDisplay.TrimLineToFit( string.Empty, mEndCapStrings[i]);
                i++;
            }

        }

        private void UpdateDisplay()
        {
            lock(mDisplayLock)
            { 
                if (mItems.Count > 0)
                {    //first time through, ui is being set up before there are any items in the list.
                    T item = mItems[mItemIndex];

                    // The callback must return at least DisplayLines - 1 strings, one per line
                    // below the title; fewer throws IndexOutOfRangeException, and extra ones are
                    // ignored.
                    string[] lines = mFormatCallback.Invoke(item);

                    int lineIndex = 0;
                    for (int i = mLockedDisplayLines; i < mDisplayStrings.Length; i++)
                    {
                        mDisplayStrings[i] = mInfo.EmbeddedDisplay.TrimLineToFit( lines[lineIndex++], mEndCapStrings[i]);
                    }
                }
                mDisplayRegistration?.SetTextRequest(mDisplayStrings);
            }
        }

        public bool OnButtonPressed(EmbeddedDisplayButtons button)
        {
            bool consumed = false;
            if (mParentController?.OverridesButtonPress ?? false)
            {
                consumed = mParentController.OnButtonPressed(button);
                if (consumed)
                {
                    return true;
                }
            }

            if (mDisplayRegistration != null)
            {
                switch (button)
                {
                    case EmbeddedDisplayButtons.TopArrow:
                        // With one item or none, the arrows are not consumed.
                        if (mSupportsScrolling)
                        {
                            lock(mDisplayLock)
                            { 
                                mItemIndex--;
                                if (mItemIndex < 0)
                                {
                                    mItemIndex = mItems.Count - 1;
                                }

                                consumed = true;
                                UpdateDisplay();
                            }
                        }

                        break;
                    case EmbeddedDisplayButtons.BottomArrow:
                        if (mSupportsScrolling)
                        {
                            lock(mDisplayLock)
                            { 
                                mItemIndex++;
                                if (mItemIndex > (mItems.Count - 1))
                                {
                                    mItemIndex = 0;
                                }

                                consumed = true;
                                UpdateDisplay();
                            }
                        }

                        break;
                    case EmbeddedDisplayButtons.CancelButton:
                        // Without a cancel command the press is not consumed; when a command
                        // exists, it runs while mDisplayLock is held.
                        if (mCancelCommand != null)
                        {
                            lock(mDisplayLock)
                            { 
                                consumed = true;
                                mCancelCommand.Execute(null);
                            }
                        }
                        break;
                }
            }

            return consumed;
        }
        #endregion
    }
}
