/*
 * Message overlay saying the box has been unlocked too long with no activity; while shown, it
 * publishes a BuzzerRequestEvent with value 1 on a periodic timer with a 2500 period. Activate
 * beeps at once and starts the timer; OnFinished stops and disposes it.
 */
using System;
using Common.Timers;
using PeriodicTimer = Common.Timers.PeriodicTimer; // System.Threading has a PeriodicTimer on .NET 6+
using GuiShared;
using GuiShared.Events;
using GuiShared.ViewModels;

namespace KeylessEntry.ViewModels
{
    public class InactivityNaggerVM : MessageOverlayVM
    {
        private PeriodicTimer mNagTimer;

        public InactivityNaggerVM(IDisplayManagerBase info, Action callback)
            : base("The box has been unlocked with no activity for too long.", info, callback)
        {
            mNagTimer = new PeriodicTimer(OnNagTimerElapsed, 2500);
        }

        protected override void OnFinished()
        {
            // The null check and reset make a second OnFinished skip the timer.
            if (mNagTimer != null)
            {
                mNagTimer.Stop();
                mNagTimer.Dispose();
                mNagTimer = null;
            }
            base.OnFinished();
        }

        private void OnNagTimerElapsed()
        {
            Info.EventManager.GetEvent<BuzzerRequestEvent>().Publish(1);
        }

        public override void Activate()
        {
            // The first beep is sent right away instead of waiting one full period.
            OnNagTimerElapsed();
            mNagTimer.Start();
            base.Activate();
        }
    }
}
