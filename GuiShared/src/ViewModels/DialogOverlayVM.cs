/*
 * Shows a yes/no question overlay and reports the answer through a bool callback. Answers come
 * from AnswerCommand with a boolean parameter, from two embedded-display menu items when that
 * display exists, or from the inactivity timer, which answers false. Every path goes through
 * Answered, which tears the overlay down before invoking the callback and then clears it.
 */
using System.Collections.Generic;
using System.Windows.Input;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;

using System;
using Common;
using Common.EventAggregator.Events;
using GuiShared.Device.Employees;
using GuiShared.Device.Hardware.EmbeddedDisplay;

namespace GuiShared.ViewModels
{
    public class DialogOverlayVM : AbstractStandardDeviceOverlayBaseVM
    {
        private GuiShared.Device.Hardware.EmbeddedDisplay.EmbeddedDisplayMenuController mDisplayController;
        /// <summary>
        /// validationHandlerOverride sets the handler type for AnswerCommand only, and the command
        /// parameter must be a bool because it is cast directly.
        /// </summary>
        public DialogOverlayVM(string question, IDisplayManagerBase info, Action<bool> callback, string yesText, string noText, int timeoutSeconds = 0, bool speakUserInstructions = false, bool displayIdInfo = false, double messageFontSize = 28, HandlerType validationHandlerOverride = HandlerType.DisplayOverlay_Background) 
            : base(question, info, HelpMenuKey.None, false, timeoutSeconds, speakUserInstructions, false, true, false, false, false)
        {
            YesText = yesText;
            NoText = noText;
            MessageFontSize = messageFontSize;
            mCallback = callback;
            AnswerCommand = info.CommandFactory.Create(x => Answered((bool)x), ConditionLocations.DialogOverlayVM_AnswerCommand, validationHandlerOverride, false);
            DisplayIdInfo = displayIdInfo;
            if(DisplayIdInfo)
            {
                // SystemInfo is filled only when displayIdInfo is set and stays null otherwise.
                SystemInfo = info.IdAndTimeStamp(true);
            }

            if (Info.EmbeddedDisplay != null)
            {
                // changed to a menu to get key aliasing by char value for free
                mDisplayController = new EmbeddedDisplayMenuController(
                    Info, 
                    question, 
                    new List<MainMenuItem> { 
                        new MainMenuItem(YesText, () => Answered(true), ConditionLocations.DialogOverlayVM_AnswerCommand, Info), 
                        new MainMenuItem(NoText, () => Answered(false), ConditionLocations.DialogOverlayVM_AnswerCommand, Info) });
            }
        }

        /// <summary>
        /// convenience constructor
        /// </summary>
        public DialogOverlayVM(string question, IDisplayManagerBase info, Action<bool> callback, int timeoutSeconds = 0, bool displayIdInfo = false, double messageFontSize = 28)
            : this(question, info, callback, GUIStrings.Yes, GUIStrings.No, timeoutSeconds, false, displayIdInfo, messageFontSize)
        { 
        }

        public string YesText { get; }
        public string NoText { get; }
        public bool DisplayIdInfo { get; }
        public string SystemInfo { get; }

        public double MessageFontSize { get; }


        public ICommand AnswerCommand { get; }

        protected override void OnInactivityTimerExpired()
        {
            //timeout always reads as "false" subsequent instructions based on timeout + false may be different than the callback for a normal "no" answer
            Answered(false);
        }

        private Action<bool> mCallback;
        private void Answered(bool answer)
        {
            Log.Write(string.Format("User input: {0}", answer));
            // Teardown disposes the embedded menu before the callback runs; clearing the callback
            // afterwards means a later answer, such as a timeout after a click, is logged but no
            // longer invokes it.
            OnFinished();
            mCallback?.Invoke(answer);
            mCallback = null;
        }
        protected override void OnFinished()
        {
            if(mDisplayController != null)
            {
                mDisplayController.Dispose();
                mDisplayController = null;
            }
            base.OnFinished();
        }
    }
}
