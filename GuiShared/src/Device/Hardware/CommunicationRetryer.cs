/*
 * Sends one command at a time and resends it on a one-shot timer until a success is reported or
 * the allowed retries run out. SendCommandWithRetry either starts a command or, while one is
 * waiting, queues a deferred call that repeats the request later. CommandWasSuccessful or the
 * final failed timeout leads to FinishCommand, which clears the waiting flag on a background task
 * and starts the next queued request. The failure callback runs on a background task after the
 * last retry.
 */
using System;
using System.Collections.Generic;
using Common;
using Common.Timers;
using ToolControlSystem;

namespace GuiShared.Device.Hardware
{
    public class CommunicationRetryer : IDisposable
    {
        /// <summary>
        /// Set under mCommandQueueLock when a command starts and cleared only by FinishCommand;
        /// while true, new requests are queued.
        /// </summary>
        bool mWaitingForResponse = false;
        Action mCommand;
        string mCommandName;
        Action mFailureCallback;
        readonly int mAllowedRetries;
        /// <summary>
        /// Resends left for the current command; a value of 2 means 3 sends in total before failure
        /// is reported.
        /// </summary>
        int mRemainingSendAttempts;
        OneShotTimer mResendCommandTimer;
        readonly Queue<Action> mCommandQueue = new Queue<Action>();
        readonly object mCommandQueueLock = new object();
        readonly string mIdString;
        readonly bool mSuppressQueuedCommandLogWrites;

        public CommunicationRetryer(int retryAttempts, bool suppressQueuedCommandLogWrites = false, string idString = "")
        {
            if (retryAttempts < 0)
            {
                throw new ArgumentException("retryAttempts cannot be less than zero");
            }

            mSuppressQueuedCommandLogWrites = suppressQueuedCommandLogWrites;
            mIdString = idString;
            mAllowedRetries = retryAttempts;
            // The 1000 ms interval is only the initial value; each send starts the timer with its
            // own timeout.
            mResendCommandTimer = new OneShotTimer(OnResendCommandTimerElapsed, 1000);
        }

        public void Dispose()
        {
            if (mResendCommandTimer != null)
            {
                mResendCommandTimer.Dispose();
                mResendCommandTimer = null;
            }
            mCommandQueue.Clear();
            mFailureCallback = null;
            mCommand = null;
        }

        public void SendCommandWithRetry(Action command, Action failureCallback, int timeoutMillisecs, string commandName)
        {
            lock (mCommandQueueLock)
            {
                if (mWaitingForResponse)
                {
                    if (!mSuppressQueuedCommandLogWrites)
                    {
                        Common.Log.Write(Log.Type.ERROR,
                           $"{mIdString} Got request to write {commandName} queue size {mCommandQueue.Count + 1} with while waiting for previous command {mCommandName} response ... queue the command");
                    }
                    // The queued action calls this method again, so it re-checks the waiting flag
                    // when it runs and can queue itself again.
                    mCommandQueue.Enqueue(() => SendCommandWithRetry(command, failureCallback, timeoutMillisecs, commandName));
                    return;
                }

                mWaitingForResponse = true;
            }

            mFailureCallback = failureCallback;
            mCommand = command;
            mCommandName = commandName;
            // The count is reset for each new command.
            mRemainingSendAttempts = mAllowedRetries;
            try
            {
                mCommand?.Invoke();
            }
            catch (Exception e)
            {
                Common.Log.Write(e);
                // A send that throws is not retried: with no attempts left, the timer handler goes
                // straight to the failure path on a background task.
                mRemainingSendAttempts = 0;
                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() => OnResendCommandTimerElapsed());
                return;
            }
            // The timeout starts only after a send that did not throw.
            mResendCommandTimer.Start(timeoutMillisecs);
        }

        void FinishCommand()
        {
            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
            {
                lock (mCommandQueueLock)
                {
                    // Clearing the flag and starting the next queued request happen under one
                    // lock, so a new caller cannot start a command between them.
                    mWaitingForResponse = false;
                    if (mCommandQueue.Count != 0)
                    {
                        mCommandQueue.Dequeue().Invoke();
                    }
                }
            });
        }

        public void CommandWasSuccessful()
        {
            mResendCommandTimer.Stop();
            FinishCommand();
        }

        public void RefreshTimeoutTimer(int timeoutMillisecs)
        {
            if (mWaitingForResponse)
            {
                mResendCommandTimer?.Reset(timeoutMillisecs);
            }
        }

        void OnResendCommandTimerElapsed()
        {
            // Post-decrement: with 2 retries the third timeout sees 0, so it reports failure
            // instead of resending.
            if (mRemainingSendAttempts-- > 0)
            {
                Common.Log.Write($"Retrying {mCommandName} command to {mIdString} after {mResendCommandTimer.Interval:0.0} mSecs");
                try
                {
                    mCommand?.Invoke();
                }
                catch (Exception e)
                {
                    Common.Log.Write(e);
                }
                // Restarted with no new timeout after every resend, even one that threw.
                mResendCommandTimer.Start();
            }
            else
            {
                // The callback is copied so that Dispose setting the field to null does not affect
                // a failure already being reported.
                Action failureCallback = mFailureCallback;
                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                {
                    failureCallback?.Invoke();
                });
                FinishCommand();
            }
        }
    }
}
