using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using GuiShared.Device.Employees;
using System;
using Common;
using Common.EventAggregator.Events;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.EmbeddedDisplay;

namespace GuiShared.ViewModels
{
    /// <summary>
    /// for dialog that usually has 3-5 (and up to 9 if you lock your posture up and have an extremely high monitor) choices. If the call may need to have a large number choices (most likely not?),
    /// then a different layout and accounting for scrolling may be needed.
    /// </summary>
    public class DialogMultiButtonVM : AbstractOverlayBaseVM<IDisplayManagerBase>
    {
        private EmbeddedDisplayMenuController mDisplayController;

        public DialogMultiButtonVM(IDisplayManagerBase info, string question, List<ScreenObjectSelectorDisplay> choices, bool allowCancel = true, Action cancelledCallback = null, int inactivityTimeoutSeconds = 0) : base(info, inactivityTimeoutSeconds)
        {
            QuestionText = question;
            mCancelledCallback = cancelledCallback;
            // When allowCancel is false, the cancel command exists but cannot execute.
            CancelCommand = info.CommandFactory.Create(x => CancelCommandExecute(), ConditionLocations.DialogMultiButtonVM_CancelCommand, HandlerType.DisplayOverlay_Background, true, canExecute: allowCancel);
            var selectOptionCommand = info.CommandFactory.Create(x => SelectionMade((ScreenObjectSelectorDisplay)x), ConditionLocations.DialogMultiButtonVM_SelectOptionCommand,
                HandlerType.DisplayOverlay_Background, false);
            // Each choice is wrapped in a new selector that shares one select command. The
            // original choice is kept as ScreenObject, and its own SelectCommand runs on
            // selection.
            Choices = choices.Select(c => new ScreenObjectSelectorDisplay(c, selectOptionCommand, c.Background, c.IsVisible)).ToList();

            if (Info.EmbeddedDisplay != null)
            {
                mDisplayController = new EmbeddedDisplayMenuController(Info, question, Choices, allowCancel ? CancelCommand : null);
            }
        }

        /// <summary>
        /// This is set once by whichever input acts first (select, cancel, or an override in a
        /// subclass). Every later input is dropped.
        /// </summary>
        protected volatile bool mSelectionMade = false;
        protected readonly object mSelectionLock = new object();

        public string QuestionText { get; }
        public List<ScreenObjectSelectorDisplay> Choices { get; }

        private void SelectionMade(ScreenObjectSelectorDisplay selation)
        {
            lock (mSelectionLock)
            {
                if (mSelectionMade)
                {
                    // this can happen because we don't lock out the PC keyboard or the button board.  They could both fire
                    return;
                }
                else
                {
                    mSelectionMade = true;
                }
            }
            Log.Write("User Input: " + selation?.DisplayName);
            // The dialog finishes before the chosen command runs, so that command may launch the
            // next overlay.
            OnFinished();
            // A null selection fails here, even though the log line above tolerates it.
            var selectionSdi = (ScreenObjectSelectorDisplay)selation.ScreenObject;
            selectionSdi.SelectCommand.Execute(selectionSdi);
        }

        //Cancel, Shown by default but you can hide one behind, or combine it, whatever you want.
        public ICommand CancelCommand { get; }

        private void CancelCommandExecute()
        {
            lock (mSelectionLock)
            {
                if (mSelectionMade)
                {
                    return;
                }
                else
                {
                    mSelectionMade = true;
                }
            }
            // FinishType is set before OnFinished so the cancelled callback fires.
            FinishType = OverlayFinishTypes.Cancel;
            OnFinished();
        }

        private Action mCancelledCallback;
        protected override void OnFinished()
        {
            if (mDisplayController != null)
            {
                mDisplayController.Dispose();
                mDisplayController = null;
            }
            // The cancelled callback runs only after base cleanup, and only for a cancel finish
            // type.
            base.OnFinished();
            if (FinishType.IsCancelled())
            {
                mCancelledCallback?.Invoke();
            }
        }
    }
}
