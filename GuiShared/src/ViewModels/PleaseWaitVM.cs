/*
 * Shows a wait message while work runs, in three modes. When a public constructor supplies work,
 * Activate runs it on a background task, closes the overlay and then calls the success or
 * exception callback. PleaseWaitSynchronous runs the work on the calling thread between Launch and
 * a hard cancel. PleaseWaitBackgroundCover only launches the overlay and returns it for the caller
 * to close. The constructor taking a condition location routes the background task through the
 * display error handler instead of plain exception logging.
 */
using System;
using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    public class PleaseWaitVM : AbstractOverlayBaseVM<IDisplayManagerBase>
    {
        public string WaitMessage { get; }

        /// <summary>
        /// Writable override so that the constructor can seed it from promptOnExit.
        /// </summary>
        public override bool IsChanged
        {
            get;
            set;
        }

        /// <summary>
        /// Adapts the parameterless exception action to the Action&lt;ConditionCodes&gt; form,
        /// dropping the code. The two fields set below are assigned after the chained constructor
        /// has run.
        /// </summary>
        public PleaseWaitVM(Action theWork, string waitMessage, IDisplayManagerBase info, ConditionLocations location,
                            Action successAction = null, bool promptOnExit = true, Action exceptionAction = null) : this(theWork,
                                                                                                                           waitMessage,
                                                                                                                           info,
                                                                                                                           successAction,
                                                                                                                           code => exceptionAction?.Invoke(),
                                                                                                                           promptOnExit)
        {
            mConditionLocation = location;
            mUseDisplayHandler = true;
        }

        /// <summary>
        /// Chooses between the display error handler and plain exception logging in Activate; it is
        /// false unless the location-taking constructor ran.
        /// </summary>
        private readonly bool mUseDisplayHandler = false;

        public PleaseWaitVM(Action theWork, string waitMessage, IDisplayManagerBase info, Action successAction = null, Action<ConditionCodes> exceptionAction = null, bool promptOnExit = true) : base(info)
        {
            mTheWork = theWork;
            WaitMessage = waitMessage;

            mSuccessCallback = successAction;
            mExceptionCallback = exceptionAction;
            IsChanged = promptOnExit;
        }


        private readonly Action mTheWork;
        private readonly Action mSuccessCallback;
        private readonly Action<ConditionCodes> mExceptionCallback;
        private readonly ConditionLocations mConditionLocation;

        /// <summary>
        /// Leaves mTheWork null, so Activate starts no task and the overlay stays until it is
        /// closed from outside.
        /// </summary>
        private PleaseWaitVM(string waitMessage, IDisplayManagerBase info) : base(info)
        {
            WaitMessage = waitMessage;
        }

        /// <summary>
        /// This occurs only on UI thread.
        /// </summary>
        public static T PleaseWaitSynchronous<T>(string waitMessage, IDisplayManagerBase info, Func<T> theWork)
        {
            // Left at default(T) only if theWork throws, and in that case the exception propagates
            // instead of a value being returned.
            T r = default(T);
            PleaseWaitSynchronous(waitMessage, info, () => r = theWork());
            return r;
        }

        /// <summary>
        /// This occurs only on UI thread.
        /// </summary>
        public static void PleaseWaitSynchronous(string waitMessage, IDisplayManagerBase info, Action theWork)
        {
            PleaseWaitVM vm = new PleaseWaitVM(waitMessage, info);
            vm.Launch();
            try
            {
                theWork();
            }
            finally
            {
                // Placed in finally so the overlay is removed even when theWork throws.
                vm.HardCancel(OverlayFinishTypes.Finished);
            }
        }

        public static PleaseWaitVM PleaseWaitBackgroundCover(string waitMessage, IDisplayManagerBase info)
        {
            PleaseWaitVM vm = new PleaseWaitVM(waitMessage, info);
            vm.Launch();
            // The caller is responsible for closing the returned overlay.
            return vm;
        }

        public override void Activate()
        {
            base.Activate();
            if (mTheWork != null)
            {
                if (mUseDisplayHandler)
                {
                    ErrorHandlerFactory.BackgroundTaskWithDisplayHandler(mConditionLocation, Info, () =>
                    {
                        // Starts as Success and is overwritten by either catch, so the finally
                        // block knows which callback to run.
                        ConditionCodes code = ConditionCodes.Success;
                        try
                        {
                            mTheWork();
                        }
                        catch (ToolControlSystem.ToolControlException e)
                        {
                            // A ToolControlException reports its own condition code; any other
                            // exception maps to DeviceLayerUnrecoverable. Both rethrow so the
                            // handler still sees the failure.
                            code = e.Condition.Condition;
                            throw;
                        }
                        catch (Exception)
                        {
                            code = ConditionCodes.DeviceLayerUnrecoverable;
                            throw;
                        }
                        finally
                        {
                            // The overlay is closed before either callback runs, and exactly one
                            // of the two callbacks is invoked.
                            OnFinished();
                            if (code == ConditionCodes.Success)
                            {
                                mSuccessCallback?.Invoke();
                            }
                            else
                            {
                                mExceptionCallback?.Invoke(code);
                            }
                        }

                    });
                }
                else
                {
                    // Same flow as above, except that failures go to exception logging instead of
                    // the display handler.
                    Common.BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                    {
                        ConditionCodes code = ConditionCodes.Success;
                        try
                        {
                            mTheWork();
                        }
                        catch (ToolControlSystem.ToolControlException e)
                        {
                            code = e.Condition.Condition;
                            throw;
                        }
                        catch (Exception)
                        {
                            code = ConditionCodes.DeviceLayerUnrecoverable;
                            throw;
                        }
                        finally
                        {
                            OnFinished();
                            if (code == ConditionCodes.Success)
                            {
                                mSuccessCallback?.Invoke();
                            }
                            else
                            {
                                mExceptionCallback?.Invoke(code);
                            }
                        }
                    });
                }


            }
        }
    }
}
