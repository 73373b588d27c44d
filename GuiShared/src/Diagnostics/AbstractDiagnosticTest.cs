/*
 * Tracks one diagnostic test for display: its state, its result and a growing block of detail
 * text, raising a property-change notification on every update. A caller calls Start, which moves
 * the test to Running and logs it, then calls Finish with a ConditionInfo. Finish stores and logs
 * the result, maps it to a final state through the overridable SetCurrentState, and then raises
 * OnFinishedEvent. A test built as info-only enters InfoOnly in the constructor, and none of
 * Start, ResetTestResults or the base SetCurrentState moves it out of that state.
 */
using Common;
using System;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Diagnostics
{
    public abstract class AbstractDiagnosticTest : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Raised only at the end of Finish, so subscribers already see the stored Result and the
        /// state derived from it.
        /// </summary>
        public event Action OnFinishedEvent;

        /// <summary>
        /// Returns a finished test to Idle and drops its result, but an InfoOnly test keeps its
        /// state; detail text is not cleared here.
        /// </summary>
        public void ResetTestResults()
        {
            if (CurrentState != DiagnosticsTestStateValues.InfoOnly)
            {
                CurrentState = DiagnosticsTestStateValues.Idle;
            }
            Result = null;
        }

        /// <summary>
        /// When true, any result other than success ends in Warning instead of Failed; it is fixed
        /// at construction.
        /// </summary>
        private readonly bool mFailureIsWarning;

        private DiagnosticsTestStateValues mCurrentState = DiagnosticsTestStateValues.Idle;
        public DiagnosticsTestStateValues CurrentState
        {
            get
            {
                return mCurrentState;
            }
            protected set
            {
                mCurrentState = value;
                OnPropertyChanged(nameof(CurrentState));
                // ResultInfo is computed from the state, so bindings on it must re-read whenever
                // the state changes.
                OnPropertyChanged(nameof(ResultInfo));
            }
        }

        public string ResultInfo
        {
            get
            {
                // In the Failed and Warning states Result may still be null, because a null result
                // counts as a failure.
                if (mCurrentState == DiagnosticsTestStateValues.Failed || mCurrentState == DiagnosticsTestStateValues.Warning)
                {
                    return Result?.ShortDisplay;
                }

                return null;
            }
        }

        public void Start(bool logStart = true)
        {
            if (logStart)
            {
                Log.Write("Starting diagnostics " + DisplayName);
            }

            // Start is called for InfoOnly tests too; they are logged but never shown as Running.
            if (CurrentState != DiagnosticsTestStateValues.InfoOnly)
            {
                CurrentState = DiagnosticsTestStateValues.Running;
            }
        }

        public void Finish(ConditionInfo result, bool logResult = true)
        {
            Result = result;

            if (logResult)
            {
                Log.Write("Finish diagnostics " + DisplayName + ": " + Result?.DevInfo());
            }

            // The state is set before the event fires, so OnFinishedEvent handlers read the final
            // Result and CurrentState.
            SetCurrentState(result);

            if (OnFinishedEvent != null)
            {
                OnFinishedEvent();
            }
        }

        /// <summary>
        /// Success needs a non-null result whose Condition is NOTHING; a null result or any other
        /// code counts as a failure. For example, ABORTED gives Warning when failureIsWarning was
        /// set and Failed otherwise. Subclasses may override this to keep the state under their own
        /// control.
        /// </summary>
        public virtual void SetCurrentState(ConditionInfo result)
        {
            if (CurrentState != DiagnosticsTestStateValues.InfoOnly)
            {
                if (result != null && result.Condition == ConditionCodes.NOTHING)
                {
                    CurrentState = DiagnosticsTestStateValues.Success;
                }
                else if (mFailureIsWarning)
                {
                    CurrentState = DiagnosticsTestStateValues.Warning;
                }
                else
                {
                    CurrentState = DiagnosticsTestStateValues.Failed;
                }
            }
        }

        protected AbstractDiagnosticTest(string displayName, bool failureIsWarning = false, bool infoOnly = false)
        {
            DisplayName = displayName;
            mFailureIsWarning = failureIsWarning;
            // Setting the property rather than the field also raises PropertyChanged during
            // construction.
            if (infoOnly)
            {
                CurrentState = DiagnosticsTestStateValues.InfoOnly;
            }
        }

        public string DisplayName { get; }

        private ConditionInfo mResult;
        public ConditionInfo Result
        {
            get
            {
                return mResult;
            }
            set
            {
                mResult = value;
                OnPropertyChanged(nameof(Result));
            }
        }

        private string mDetails = null;
        /// <summary>
        /// Appends on a new line, so "a" then "b" gives "a\nb"; the first call after a null starts
        /// the text without a leading newline.
        /// </summary>
        public void UpdateDetails(string newDetails)
        {
            if (mDetails == null)
            {
                mDetails = newDetails;
            }
            else
            {
                mDetails += "\n" + newDetails;
            }
            OnPropertyChanged(nameof(DetailInfo));
        }

        /// <summary>
        /// Overwrites all accumulated text; passing null makes the next UpdateDetails start fresh.
        /// </summary>
        public void ReplaceDetails(string newDetails)
        {
            mDetails = newDetails;
            OnPropertyChanged(nameof(DetailInfo));
        }

        public string DetailInfo => mDetails;
    }
}
