/*
 * A base for overlay view models that run a task and report on it while it runs. Derived classes
 * push progress text through AddStatusMessage or ReplaceStatusMessage and end with EndProcess,
 * which sets ProcessActive and Success. Those two flags decide which exit is enabled: Cancel only
 * while idle without success, Finish only while idle after success. Both commands close the
 * overlay through OnFinished.
 */
namespace Service_Config.UserControls
{
    using System.Linq;
    using System.Windows.Input;
    using Common;
    using GuiShared;
    using ToolControlGUI;
    using ToolControlGUI.Shared;
    using ToolControlGUI.Shared.SelectorButtons;
    using ToolControlOperations;
    using ToolControlSystem;
    using ToolControlSystem.Enums;

    /// <summary>
    /// AbstractBackgroundWithUpdatesOverlayVM.
    /// Users can be asked to confirm a task running in the background.
    /// Advanced users can see status info as the task progresses.
    /// Users can cancel before the task succeeds and finish once it has.
    /// </summary>
    /// <seealso cref="ToolControlGUI.Shared.AbstractOverlayVM" />
    public abstract class AbstractBackgroundWithUpdatesOverlayVM : AbstractOverlayVM
    {
        /// <summary>
        /// Kept so derived classes can reach the screen manager this overlay was built with.
        /// </summary>
        protected readonly IServiceConfigScreenManager mManager;
        private bool mProcessActive;
        private bool mSuccess;

        public ICommand CancelCommand { get; }
        public ObservableCollectionRange<string> StatusMessages { get; } = new ObservableCollectionRange<string>();

        public bool ProcessActive
        {
            get { return mProcessActive; }
            set
            {
                mProcessActive = value;
                OnPropertyChanged(nameof(ProcessActive));
            }
        }

        public bool Success
        {
            get { return mSuccess; }
            set
            {
                mSuccess = value;
                OnPropertyChanged(nameof(Success));
            }
        }

        public ICommand FinishCommand { get; }

        protected AbstractBackgroundWithUpdatesOverlayVM(IServiceConfigScreenManager manager) : base(manager, DialogSizeEnum.MEDIUM)
        {
            mManager = manager;
            
            CancelCommand = new AdvancedCommand(mManager.ErrorHandlerFactory, ConditionLocations.SERVICE_CONFIG_TOOL_IMPORT_OVERLAY_VM_CANCEL_COMMAND, HandlerType.All)
            {
                CanExecuteDelegate = (x) => CancelCommandCanExecute(),
                ExecuteDelegate = (x) => CancelCommandExecute()
            };

            FinishCommand = new AdvancedCommand(mManager.ErrorHandlerFactory, ConditionLocations.SERVICE_CONFIG_TOOL_IMPORT_OVERLAY_VM_FINISH_COMMAND, HandlerType.All)
            {
                CanExecuteDelegate = (x) => FinishCommandCanExecute(),
                ExecuteDelegate = (x) => FinishCommandExecute()
            };
        }

        /// <summary>
        /// Inserting at index 0 keeps the newest message at the top of the list, and the same text
        /// also goes to the log.
        /// </summary>
        protected void AddStatusMessage(string message)
        {
            Log.Write(message);
            StatusMessages.Insert(0, message);
        }

        /// <summary>
        /// Overwrites the newest message (index 0) in place, so it expects at least one message to
        /// exist already.
        /// </summary>
        protected void ReplaceStatusMessage(string message)
        {
            StatusMessages.ModifyCollection((items) =>
            {
                items[0] = message;
            }, true, false);
        }

        /// <summary>
        /// RefreshCommandCanExecute is needed because the Cancel and Finish buttons only re-read
        /// their enabled state when asked; without it they would keep showing the state from before
        /// the task ended.
        /// </summary>
        protected virtual void EndProcess(string message, bool success)
        {
            AddStatusMessage(message);
            ProcessActive = false;
            Success = success;
            ThreadHelper.RefreshCommandCanExecute();
        }

        /// <summary>
        /// With Success false and no task running, the user can back out; once Success is true,
        /// Finish takes over instead.
        /// </summary>
        private bool CancelCommandCanExecute()
        {
            return !mProcessActive && !mSuccess;
        }

        private void CancelCommandExecute()
        {
            OnFinished();
        }

        private bool FinishCommandCanExecute()
        {
            return !mProcessActive && mSuccess;
        }

        private void FinishCommandExecute()
        {
            OnFinished();
        }
    }
}
