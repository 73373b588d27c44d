/*
 * Asks whether to save, discard or keep editing unsaved changes, and reports true, false or null
 * through one callback. AnswerCommand (with a bool parameter), CancelCommand and the
 * embedded-display menu items all end in Answered or CancelExecute, which detach the callback
 * before finishing.
 */
using Common;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using System;

namespace GuiShared.ViewModels
{
    public class DialogUnsavedChangesVM : AbstractOverlayBaseVM<IDisplayManagerBase>
    {
        private EmbeddedDisplayMenuController mEmbeddedDisplay;
        // the nullable bool answer is always true for yes/false for no, however null means cancel
        private Action<bool?> mCallback;

        /// <summary>
        /// changesType, when given, prefixes the localized warning; for example "Tools" gives
        /// "Tools: " followed by the warning text.
        /// </summary>
        public DialogUnsavedChangesVM(IDisplayManagerBase info, Action<bool?> callback, string changesType = null) : base(info)
        {
            mCallback = callback;
            AnswerCommand = info.CommandFactory.Create(x => Answered((bool)x), ConditionLocations.UnsavedChangesVM_AnswerCommand, HandlerType.DisplayOverlay_Background, false);
            CancelCommand = info.CommandFactory.Create(x => CancelExecute(), ConditionLocations.UnsavedChangesVM_CancelCommand, HandlerType.DisplayOverlay_Background, true);
            if(changesType != null)
            {
                QuestionText = changesType + ": " + GUIStrings.UnsavedChangesWarning;
            }
            else
            {
                QuestionText = GUIStrings.UnsavedChangesWarning;
            }

            // Return maps to cancel (null), Save changes to true and Clear changes to false;
            // CancelCommand is also passed as the menu's own cancel action.
            if (info.EmbeddedDisplay != null)
            {
                // changed to a menu to get key aliasing by char value for free
                mEmbeddedDisplay = new EmbeddedDisplayMenuController(
                    info,
                    "Save changes?",    //english only
                    new System.Collections.Generic.List<MainMenuItem> {
                        new MainMenuItem("Return", CancelCommand),
                        new MainMenuItem("Save changes", () => AnswerCommand.Execute(true), ConditionLocations.UnsavedChangesVM_AnswerCommand, info),
                        new MainMenuItem("Clear changes", () => AnswerCommand.Execute(false), ConditionLocations.UnsavedChangesVM_AnswerCommand, info)
                    }, CancelCommand);
            }
        }

        public string QuestionText { get; }
        public System.Windows.Input.ICommand AnswerCommand { get; }
        public System.Windows.Input.ICommand CancelCommand { get; }

        private void Answered(bool answer)
        {
            Log.Write("User selected " + (answer ? "save changes" : "discard changes"));
            // The callback is cleared before it is invoked, so only the first answer or cancel
            // invokes it.
            var callback = mCallback;
            mCallback = null;
            OnFinished();
            callback?.Invoke(answer);
        }

        /// <summary>
        /// Cancel reports null so callers can tell it apart from discarding, and uses the same
        /// take-and-clear step as Answered.
        /// </summary>
        private void CancelExecute()
        {
            var callback = mCallback;
            mCallback = null;
            OnFinished();
            callback?.Invoke(null);
        }

        protected override void OnFinished()
        {
            if(mEmbeddedDisplay != null)
            {
                mEmbeddedDisplay.Dispose();
                mEmbeddedDisplay = null;
            }
            base.OnFinished();
        }
    }
}
