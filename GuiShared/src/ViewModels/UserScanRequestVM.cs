using System;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using Common.EventAggregator.Events;
using Common.Timers;
using GuiShared.Events;


namespace GuiShared.ViewModels
{
    public class UserScanRequestVM : AbstractOverlayBaseVM<IDisplayManagerBase>
    {
        #region Constants
        //Update the timer every time 0.1 second passes
        private readonly int MILLISEC_PER_TICK = 100;
        #endregion

        #region Members
        /// <summary>
        /// Display controller for a progress bar shown on the LCD
        /// </summary>
        private EmbeddedDisplayProgressBar mDisplayController;
        private readonly Action<string> mCallback;
        private readonly Func<UserScanData, bool> mFilterMethod;
        private Common.Timers.PeriodicTimer mTimer;
        private readonly bool mSpeakUserPrompt;
        private double mMilliSecsElapsed;
        #endregion

        #region Member
        private readonly object mTimerLockObject = new object();
        private bool mActivated = false;
        private bool mFinished = false;
        #endregion end member

        #region Constructors (public)
        /// <summary>
        /// Constructs a scanner request view model. This view model is a non-full screen overlay, so tool
        /// and home buttons are still enabled.
        /// </summary>
        /// <param name="userPrompt">A prompt for what to enter in the keyboard</param>
        /// <param name="callback">Callback when text is received or null due to timeout</param>
        /// <param name="info">Objects needed to construct a VM</param>
        /// <param name="milliSecToShow">value in milliseconds until auto-close</param>
        /// <param name="speakUserPrompt">Read the user prompt parameter out loud</param>
        /// <param name="filterMethod">A function that takes a scan data and returns true to accept the scan
        /// and end the overlay or false to ignore the scan. If provided, any scans for which this method returns
        /// false are not passed to <paramref name="callback"/>.</param>
        public UserScanRequestVM(string userPrompt, Action<string> callback,
          IDisplayManagerBase info, int milliSecToShow = 10000, bool speakUserPrompt = false, Func<UserScanData, bool> filterMethod = null)
          : base(info, 0)
        {
            UserPromptText = userPrompt;
            MilliSecsToShow = milliSecToShow;
            MilliSecsElapsed = 0;
            mCallback = callback; // remember this
            mSpeakUserPrompt = speakUserPrompt;
            mFilterMethod = filterMethod;
            if(Info.EmbeddedDisplay != null)
            {
                mDisplayController = new EmbeddedDisplayProgressBar(Info, null,
                userPrompt);
            }
        }
        #endregion

        #region Methods
        private void TimerStart()
        {
            lock(mTimerLockObject)
            {
                if(mTimer == null)
                {
                    // The tick runs outside the UI thread's control. It takes the same lock
                    // Dispose-related code relies on, so the update and the stop decision happen
                    // together.
                    mTimer = new PeriodicTimer(() =>
                                {
                                    bool closeOverlay = false;

                                    // Locking the timer since mDisplayController may not be synced and we don't want to start a timer
                                    // tick while we're trying to dispose of the controller.
                                    lock(mTimerLockObject)
                                    {
                                        MilliSecsElapsed += MILLISEC_PER_TICK;

                                        try
                                        {
                                            // Display errors are logged and swallowed so a failing
                                            // LCD update does not stop the countdown.
                                            mDisplayController?.UpdateTimer(MilliSecsElapsed, MilliSecsToShow);
                                        }
                                        catch(Exception e)
                                        {
                                            Common.Log.Write(e);
                                        }

                                        if(MilliSecsElapsed >= MilliSecsToShow)
                                        {
                                            closeOverlay = true;
                                            // Stops the timer while still inside the lock so no
                                            // further tick can add time after the limit is
                                            // reached.
                                            mTimer?.Stop();
                                        }
                                    }

                                    // Finish is called outside the lock because it disposes the
                                    // timer and runs the callback, which should not run while
                                    // holding the timer lock.
                                    if(closeOverlay)
                                    {
                                        Finish(null);
                                    }
                                }, MILLISEC_PER_TICK);
                    mTimer.Start();
                }
                else
                {
                    // When called again, the existing timer is reset instead of a second timer
                    // being created.
                    mTimer.Reset();
                }
            }
        }

        public override void Activate()
        {
            // Guards against repeated activation, which would publish the events again, subscribe
            // twice and play the prompt again.
            if(!mActivated)
            {
                Info.EventManager.GetEvent<UserScanRequestEvent>().Publish(true);
                Info.EventManager.GetEvent<UserScanIgnoreEvent>().Publish(true);
                mActivated = true;
                TimerStart();
               
                ActivateSetup();

                if(mSpeakUserPrompt)
                {
                    Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(ToolControlSystem.Enums.SoundFiles._12_0Tone, UserPromptText, 
                        SoundInfo.PlayOptions.Once));
                }
                base.Activate();
            }
        }

        /// <summary>
        /// Method occurs at activate after the timer has started so  you can set
        /// additional stuff up
        /// </summary>
        protected virtual void ActivateSetup()
        {
            // Receives scans on the UI thread. The third argument is passed as true, and
            // DisposeTearDown unsubscribes the same handler.
            Info.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnUserScanReceived, ThreadOption.UIThread, true);
        }

        /// <summary>
        /// Method occurs at dispose of the view model,
        /// so you can unsubscribe from events/cleanup there.
        /// </summary>
        protected virtual void DisposeTearDown()
        {
            Info.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnUserScanReceived);
        }

        #endregion

        /// <summary>
        /// Ends the overlay and invokes the callback with the selected value
        /// </summary>
        /// <param name="result">Result from the overlay</param>
        private void Finish(string result)
        {
            lock(mTimerLockObject)
            {
                if(mFinished)
                {
                    return;
                }
                mFinished = true;
            }
            OnFinished();
            // On a timeout the result is null. Every path to this call goes through OnFinished and
            // Dispose first, so the timer and display are already released.
            mCallback?.Invoke(result);
        }

        #region View Model Properties
        public string UserPromptText { get; }

        public double MilliSecsToShow { get; }

        public double MilliSecsElapsed
        {
            get { return mMilliSecsElapsed; }
            set
            {
                mMilliSecsElapsed = value;
                OnPropertyChanged(nameof(MilliSecsElapsed));
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Invoked when a user scan is received
        /// </summary>
        /// <param name="data"></param>
        private void OnUserScanReceived(UserScanData data)
        {
            if(mFilterMethod?.Invoke(data) ?? true)
            {
                // Scans the filter rejects are ignored and the overlay stays open.
                Finish(data.ScanValue);
            }
        }
        #endregion

        #region Overrides
        protected override void OnFinished()
        {
            Dispose();
            base.OnFinished();
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// Disposes the view model. This method will typically not be called directly, but instead will
        /// be called through <see cref="OnFinished()"/>
        /// </summary>
        private void Dispose()
        {
            lock(mTimerLockObject)
            {
                if(mDisplayController != null)
                {
                    mDisplayController.Dispose();
                    mDisplayController = null;
                }
                if(mTimer != null)
                {
                    mTimer.Dispose();
                    mTimer = null;
                }
            }


            // Publishing false reverses the true values published in Activate.
            Info.EventManager.GetEvent<UserScanRequestEvent>().Publish(false);
            Info.EventManager.GetEvent<UserScanIgnoreEvent>().Publish(false);
            DisposeTearDown();
        }
        #endregion
    }
}
