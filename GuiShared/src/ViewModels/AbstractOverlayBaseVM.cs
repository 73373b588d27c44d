/*
 * Overlay view-model hierarchy in three layers. The non-generic base owns the inactivity
 * countdown, a finish-type latch, the Finished event and a callback that runs at most once. The
 * generic layer binds a display manager and launches by publishing an overlay request event. The
 * standard-device layer adds instruction text, optional speech and a set of commands built through
 * overridable factory methods. Activate starts the countdown, and each finish path (cancel, finish
 * command, timeout, HardCancel) ends in OnFinished, which disposes the timer, raises Finished and
 * hands the finish type to the callback.
 */
using System.Windows.Input;
using Common;
using ToolControlSystem.Enums;
using GuiShared.Events;

namespace GuiShared.ViewModels
{
    public abstract class AbstractOverlayBaseVM<TMgr> : AbstractOverlayBaseVM
        where TMgr : IDisplayManagerBase
    {
        #region Properties

        protected TMgr Info { get; }

        public bool IsPortraitMode { get; }

        #endregion

        protected AbstractOverlayBaseVM(TMgr info, int timeoutSeconds = 0,
            System.Action<OverlayFinishTypes> onFinishedCallback = null)
            : base(info.CommandFactory, timeoutSeconds, onFinishedCallback)
        {
            Info = info;
            // Portrait mode is read once here, so a later change of display type is not reflected
            // in this instance.
            IsPortraitMode = Info.GuiType.DisplayIsPortraitMode();
        }

        // What to do to view the overlay
        public override void Launch()
        {
            // Launch only publishes this instance on OverlayRequestEvent; it neither calls
            // Activate nor starts the countdown.
            Info.EventManager.GetEvent<OverlayRequestEvent>().Publish(this);
        }
    }

    public abstract class AbstractOverlayBaseVM : NotifyPropertyChangedBase
    {
        #region Properties

        /// <summary>
        /// Guards writes to mFinishType and the callback hand-off in OnFinished.
        /// </summary>
        private readonly object mFinishTypeLockObject = new object();
        private OverlayFinishTypes mFinishType = default(OverlayFinishTypes);
        /// <summary>
        /// Cleared after its first invocation, so a second OnFinished invokes nothing here.
        /// </summary>
        private System.Action<OverlayFinishTypes> mOnFinishedCallback;
        private bool mIsTop = false;

        public virtual bool AllowClickThrough { get; } = false;

        public virtual int Padding { get; } = 40;

        public abstract void Launch();

        #endregion

        #region Inactivity-related fields/properties/methods

        /// <summary>
        /// Seconds left before expiry; decremented once per timer tick.
        /// </summary>
        private int mInactivityTimeoutSecsLeft;
        /// <summary>
        /// Value the countdown is reloaded to by ResetInactivityTimer.
        /// </summary>
        private readonly int mTimerReloadValue;
        private readonly object mTimerLockObject = new object();
        /// <summary>
        /// Created by TimerStart only when the timeout is enabled; disposed and nulled in
        /// OnFinished.
        /// </summary>
        private Common.Timers.PeriodicTimer mInactivityTimer;
        private const int TIMER_PERIOD_MS = 1000;

        protected AbstractOverlayBaseVM(ICommandFactory commandFactory, int timeoutSeconds = 0,
            System.Action<OverlayFinishTypes> onFinishedCallback = null)
        {
            mOnFinishedCallback = onFinishedCallback;

            // Zero or a negative value disables the countdown; for example 30 enables it with 30
            // seconds left.
            InactivityTimeoutEnabled = timeoutSeconds > 0;
            mTimerReloadValue = timeoutSeconds;
            InactivityTimeoutSecsLeft = timeoutSeconds;

            // The enable condition is read from InactivityTimeoutEnabled on this instance and used
            // as-is, so the reset command cannot run when no timeout was configured.
            ResetInactivityTimerCommand = commandFactory.Create<AbstractOverlayBaseVM, bool>(
                x => ResetInactivityTimer(), this, p1 => p1.InactivityTimeoutEnabled, p1 => p1, ConditionLocations.All, HandlerType.DisplayOverlay_Background, false);
        }

        public ICommand ResetInactivityTimerCommand { get; }

        public bool InactivityTimeoutEnabled { get; }

        public int InactivityTimeoutSecsLeft
        {
            get => mInactivityTimeoutSecsLeft;
            set
            {
                mInactivityTimeoutSecsLeft = value;
                // Raised on every tick, so bindings see the countdown fall one second at a time.
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Once HardCanceled or Timeout is stored, further writes are ignored. Example: on expiry
        /// the standard layer writes Timeout and then Canceled, and the callback still receives
        /// Timeout.
        /// </summary>
        protected OverlayFinishTypes FinishType
        {
            get => mFinishType;
            set
            {
                lock (mFinishTypeLockObject)
                {
                    if (mFinishType != OverlayFinishTypes.HardCanceled
                        && mFinishType != OverlayFinishTypes.Timeout)
                    {
                        mFinishType = value;
                    }
                }
            }
        }

        public event System.EventHandler Finished;

        #endregion

        // common infrastructure
        public virtual void Activate()
        {
            TimerStart();
        }

        /// <summary>
        /// Default overlays report no changes, and assignments are discarded.
        /// </summary>
        public virtual bool IsChanged
        {
            get => false;
            set { }
        }

        public virtual bool SupportsSaveClearChanges => false;

        public virtual bool SaveChanges()
        {
            // default implementation: do nothing
            return false;
        }

        public virtual void ClearChanges()
        {
            // default implementation: do nothing
        }

        #region EventOverlaysOnTop

        public bool IsTop
        {
            get => mIsTop;
            set
            {
                // Notifies only on a real change, so setting the same value twice raises nothing.
                if (mIsTop != value)
                {
                    mIsTop = value;
                    OnPropertyChanged("IsTop");
                }
            }
        }

        #endregion

        /// <summary>
        /// The timer is disposed first so no further ticks can trigger another expiry. Finished is
        /// raised next, then the callback runs under the finish-type lock with the stored finish
        /// type.
        /// </summary>
        protected virtual void OnFinished()
        {
            if (mInactivityTimer != null)
            {
                mInactivityTimer.Dispose();
                mInactivityTimer = null;
            }

            Finished?.Invoke(this, System.EventArgs.Empty);
            lock (mFinishTypeLockObject)
            {
                // Holding the lock here makes a concurrent FinishType write wait until the
                // callback has returned.
                OnFinishedCallbackInvoke(mOnFinishedCallback);
                mOnFinishedCallback = null;
            }
        }

        /// <summary>
        /// Overridable hook; the default passes the latched finish type.
        /// </summary>
        protected virtual void OnFinishedCallbackInvoke(System.Action<OverlayFinishTypes> onFinishedCallback)
        {
            onFinishedCallback?.Invoke(mFinishType);
        }

        /// <summary>
        /// If Timeout or HardCanceled is already latched, the passed type is ignored. For example,
        /// HardCancel(Canceled) after a timeout still reports Timeout.
        /// </summary>
        public void HardCancel(OverlayFinishTypes finishType = OverlayFinishTypes.HardCanceled)
        {
            FinishType = finishType;
            OnFinished();
        }

        private void TimerStart()
        {
            lock (mTimerLockObject)
            {
                if (InactivityTimeoutEnabled)
                {
                    // Each tick decrements under the lock, then tests for exactly zero. With 3
                    // seconds the count goes 2, 1, 0 and expiry fires on the third tick, after
                    // about three seconds.
                    mInactivityTimer = new Common.Timers.PeriodicTimer(() =>
                    {
                        lock (mTimerLockObject)
                        {
                            InactivityTimeoutSecsLeft--;
                        }

                        if (InactivityTimeoutSecsLeft == 0)
                        {
                            OnInactivityTimerExpired();
                        }
                    }, TIMER_PERIOD_MS);

                    // start it immediately
                    mInactivityTimer.Start();
                }
            }
        }

        private void ResetInactivityTimer()
        {
            lock (mTimerLockObject)
            {
                // Does nothing once the count has reached zero, so an expired overlay cannot be
                // revived. Otherwise the count reloads in full, for example from 5 back to 30.
                if (mInactivityTimer != null && InactivityTimeoutSecsLeft > 0)
                {
                    mInactivityTimer.Stop();
                    InactivityTimeoutSecsLeft = mTimerReloadValue;
                    mInactivityTimer.Start(TIMER_PERIOD_MS);
                }
            }
        }

        protected void PauseInactivityTimer()
        {
            lock (mTimerLockObject)
            {
                // Pausing stops ticks without reloading; a later reset restarts the timer with the
                // full reload value.
                if (mInactivityTimer != null && InactivityTimeoutSecsLeft > 0)
                {
                    mInactivityTimer.Stop();
                }
            }
        }

        protected virtual void OnInactivityTimerExpired()
        {
            // Latches Timeout before finishing so the callback reports it even if later code
            // writes another type.
            FinishType = OverlayFinishTypes.Timeout;
            OnFinished();
        }
    }

    /// <summary>
    /// Adds instructions, header content and the standard command set on top of the display-bound
    /// overlay.
    /// </summary>
    public abstract class AbstractStandardDeviceOverlayBaseVM<T_HEADERCONTENT, TMgr> : AbstractOverlayBaseVM<TMgr>
        where TMgr : IDisplayManagerBase
        where T_HEADERCONTENT : class
    {
        private string mUserInstructions;
        private readonly bool mSpeakUserInstructions;
        protected readonly HelpMenuKey mHelpMenuKey;

        /// <summary>
        /// Kept so subclasses can see whether settings was enabled at construction.
        /// </summary>
        protected readonly bool mSettingsCommandBaseEnabled;

        public virtual string UserInstructions
        {
            get => mUserInstructions;
            protected set
            {
                mUserInstructions = value;
                OnPropertyChanged();
            }
        }

        protected AbstractStandardDeviceOverlayBaseVM(string userInstructions, TMgr info,
            HelpMenuKey helpMenuKey = HelpMenuKey.None, bool supportsQr = false, int inactivityTimeoutSecs = 0,
            bool speakUserInstructions = false,
            bool enableCancelCommand = true, bool enableAdvanceCommand = false, bool enableDiagnosticsCommand = false, bool enableFinishCommand = false, bool enableSettingsCommand = false,
            System.Action<OverlayFinishTypes> onFinishedCallback = null) :
            base(info, inactivityTimeoutSecs, onFinishedCallback)
        {
            UserInstructions = userInstructions;
            mSpeakUserInstructions = speakUserInstructions;
            mHelpMenuKey = helpMenuKey;

            // Each factory method is virtual and called from this constructor, so an override runs
            // before the derived constructor body and can rely only on the derived class's field
            // initializers.
            AdvanceCommand = AdvanceCommandCreate(ConditionLocations.All, true, AdvanceCommandExecute, enableAdvanceCommand);
            CancelCommand = CancelCommandCreate(ConditionLocations.BlastPortion | ConditionLocations.AssistedBlastPortion, false, CancelCommandExecute, enableCancelCommand);
            DiagnosticsCommand = DiagnosticsCommandCreate(ConditionLocations.BlastPortion, true, DiagnosticsCommandExecute, enableDiagnosticsCommand);
            FinishCommand = FinishCommandCreate(ConditionLocations.BlastPortion | ConditionLocations.AssistedBlastPortion, false, FinishCommandExecute, enableFinishCommand);
            // Help is enabled only when a help key was given, and QR only when requested and the
            // display manager can show QR codes.
            HelpCommand = HelpCommandCreate(ConditionLocations.BlastPortion | ConditionLocations.AssistedBlastPortion, false, HelpCommandExecute, helpMenuKey != HelpMenuKey.None);
            KeyboardCommand = KeyboardCommandCreate(ConditionLocations.All, true, KeyboardCommandExecute, false);
            QrCommand = QrCommandCreate(ConditionLocations.BlastPortion, false, QrCommandExecute, supportsQr && info.CanDisplayQrCodes);

            mSettingsCommandBaseEnabled = enableSettingsCommand;
            SettingsCommand = SettingsCommandCreate(ConditionLocations.Home, true, SettingsCommandExecute, mSettingsCommandBaseEnabled);
        }

        public override void Activate()
        {
            if (mSpeakUserInstructions)
            {
                // The instruction text is queued for speech with no sound file, played once,
                // before the base starts the countdown.
                Info.EventManager.GetEvent<SoundRequestEvent>().Publish(
                    new SoundInfo(SoundFiles.None, UserInstructions, SoundInfo.PlayOptions.Once));
            }
            base.Activate();
        }

        public virtual T_HEADERCONTENT HeaderContent => null;

        protected override void OnInactivityTimerExpired()
        {
            // Expiry goes through the cancel path; the latch keeps Timeout even though
            // CancelCommandExecute writes Canceled.
            Log.Write("Inactivity timeout (" + GetType().Name + ")");

            FinishType = OverlayFinishTypes.Timeout;
            CancelCommandExecute();
        }

        #region commands
        public ICommand AdvanceCommand { get; }

        protected virtual ICommand AdvanceCommandCreate(ConditionLocations defaultLocation,
            bool defaultWriteToFile, System.Action defaultExecute, bool defaultCanExecute) =>
                Info.CommandFactory.Create(x => defaultExecute(), defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile, defaultCanExecute);
        protected virtual void AdvanceCommandExecute() { }

        public ICommand CancelCommand { get; }

        protected virtual ICommand CancelCommandCreate(ConditionLocations defaultLocation,
            bool defaultWriteToFile, System.Action defaultExecute, bool defaultCanExecute) =>
                Info.CommandFactory.Create(x => defaultExecute(), defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile, defaultCanExecute);
        protected virtual void CancelCommandExecute()
        {
            Log.Write("User input " + GetType().Name);
            FinishType = OverlayFinishTypes.Canceled;
            OnFinished();
        }

        public ICommand DiagnosticsCommand { get; }

        protected virtual ICommand DiagnosticsCommandCreate(ConditionLocations defaultLocation,
            bool defaultWriteToFile, System.Action defaultExecute, bool defaultCanExecute) =>
                Info.CommandFactory.Create(x => defaultExecute(), defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile, defaultCanExecute);
        protected virtual void DiagnosticsCommandExecute() { }

        public ICommand FinishCommand { get; }

        protected virtual ICommand FinishCommandCreate(ConditionLocations defaultLocation,
            bool defaultWriteToFile, System.Action defaultExecute, bool defaultCanExecute) =>
                Info.CommandFactory.Create(x => defaultExecute(), defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile, defaultCanExecute);
        /// <summary>
        /// No finish type is written here, so the callback gets whatever was latched before, or the
        /// enum default if nothing was.
        /// </summary>
        protected virtual void FinishCommandExecute()
        {
            Log.Write("User input " + GetType().Name);

            //there is no timeout value on a finish command
            OnFinished();
        }

        public ICommand HelpCommand { get; }

        protected virtual ICommand HelpCommandCreate(ConditionLocations defaultLocation,
            bool defaultWriteToFile, System.Action defaultExecute, bool defaultCanExecute) =>
                Info.CommandFactory.Create(x => defaultExecute(), defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile, defaultCanExecute);
        protected virtual void HelpCommandExecute()
        {
            Log.Write("User input " + GetType().Name);

            // A new help overlay is launched on each call, and this overlay stays open.
            var helpOverlay = new HelpOverlayVM(Info, mHelpMenuKey);
            helpOverlay.Launch();
        }

        public ICommand KeyboardCommand { get; }

        protected virtual ICommand KeyboardCommandCreate(ConditionLocations defaultLocation,
            bool defaultWriteToFile, System.Action defaultExecute, bool defaultCanExecute) =>
        Info.CommandFactory.Create(x => defaultExecute(), defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile, defaultCanExecute);
        protected virtual void KeyboardCommandExecute() { }

        public ICommand QrCommand { get; }
        protected virtual void QrCommandExecute()
        {
            Log.Write("User input " + GetType().Name);

            // The QR payload is the id and timestamp line, a newline, then GetQrString, which is
            // empty unless overridden.
            var allData = Info.IdAndTimeStamp(true) + "\n" + GetQrString();

            Info.EventManager.GetEvent<QROverlayRequestEvent>().Publish((ToolControlSystem.LocalizedText.GUIStrings.QrScreenInstructions, allData));
        }
        protected virtual ICommand QrCommandCreate(ConditionLocations defaultLocation,
            bool defaultWriteToFile, System.Action defaultExecute, bool defaultCanExecute) =>
                Info.CommandFactory.Create(x => defaultExecute(), defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile, defaultCanExecute);
        protected virtual string GetQrString() => string.Empty;

        public ICommand SettingsCommand { get; }
        protected virtual ICommand SettingsCommandCreate(ConditionLocations defaultLocation,
            bool defaultWriteToFile, System.Action defaultExecute, bool defaultCanExecute) =>
                Info.CommandFactory.Create(x => defaultExecute(), defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile, defaultCanExecute);
        protected virtual void SettingsCommandExecute() { }
        #endregion
    }
}
