/*
 * Drives first-run setup of a device from the GUI. It decides whether setup is needed, then walks
 * the user through serial number entry, resuming or starting a service join, and optional network
 * setup. Each path ends in a window reinitialize request, a shutdown, or a join that reports a
 * requested restart. StartSetupProcess checks three device parameters in a fixed order: a missing
 * serial number, a pending resume-join token, then a missing service computer name. Each branch
 * launches an overlay whose callback carries the flow forward, and join results come back through
 * OnInitJoinServiceCompleted. Subclasses supply persistence, the network menu and the join itself
 * through the abstract methods, and every step reads and writes the shared mInfo device
 * parameters.
 */
using System;
using System.Collections.Generic;
using Common;
using GuiShared.Events;
using GuiShared.ServiceInterface;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace GuiShared
{
    public abstract class AbstractNewDeviceSetup
    {
        /// <summary>
        /// Shared device context: its DeviceParameters hold the setup state that every check reads,
        /// and its EventManager carries the reinitialize and shutdown requests.
        /// </summary>
        protected readonly IDeviceInfoBase mInfo;

        protected AbstractNewDeviceSetup(IDeviceInfoBase mediator)
        {
            mInfo = mediator;
        }

        /// <summary>
        /// True when any of the three conditions that StartSetupProcess branches on holds; when
        /// this returns false, StartSetupProcess falls through to the unhandled-case error and
        /// shutdown.
        /// </summary>
        public bool RequiresSetup()
        {
            return mInfo.DeviceParameters.SerialNumber == null ||
                   mInfo.DeviceParameters.ResumeJoinServiceToken != null ||
                   mInfo.DeviceParameters.ServiceConnectionParams.ComputerName == null;
        }

        public virtual void StartSetupProcess()
        {
            // The serial number is checked first, so a device with no serial number goes to the
            // subclass prompt even if a resume token or a missing service name is also present.
            if (mInfo.DeviceParameters.SerialNumber == null)
            {
                Log.Write("No device serial number found.  Prompting user to select setup procedure.");
                PromptUserToStartNewDeviceProcess();
            }
            else
            {
                // Runs only once a serial number exists, and before either join path below is
                // started.
                mInfo.PostSerialNumberValidateInitLoad();

                if (mInfo.DeviceParameters.ResumeJoinServiceToken != null)
                {
                    Log.Write("Resume service join token found.  Prompting user to select action");

                    // OnRejoinServiceResponse receives the user's yes or no answer to the resume
                    // prompt.
                    new DialogOverlayVM(GUIStrings.ServiceJoinResumeAfterRestartPrompt, mInfo, OnRejoinServiceResponse)
                        .Launch();
                }
                else if (mInfo.DeviceParameters.ServiceConnectionParams.ComputerName == null)
                {
                    // On GUI types that control the operating system, network setup runs first and
                    // its completion callback starts a fresh join with null join info; on other
                    // types the fresh join starts at once.
                    if (mInfo.GuiType.DoesGuiTypeSoftwareControlOS())
                    {
                        Log.Write("No service url found.  Launching network setup menu prior to join service process");
                        LaunchNetworkSetupMenu(() => LaunchJoinService(null));
                    }
                    else
                    {
                        Log.Write("No service url found.  Launching join service process");
                        LaunchJoinService(null);
                    }
                }
                else
                {
                    // Reached only when none of the setup conditions hold, that is, when
                    // RequiresSetup would have returned false.
                    ShowUnhandledCaseError();
                }
            }
        }

        protected void ShowUnhandledCaseError()
        {
            Log.Write(Log.Type.Error, "Device setup was called with no tasks.  Will post message and shutdown");

            // Closing the error overlay starts the shutdown flow, which shows its own warning
            // before the shutdown request is published.
            new ErrorMessageOverlayVM(
                    new ToolControlException(new ConditionInfo(ConditionCodes.NotImplementedCondition,
                        ConditionLocations.DeviceSetupUnhandledCase, null), null), mInfo, () => Shutdown("Unhandled device setup condition"))
                .Launch();
        }

        #region New Serial Number Management

        protected abstract void PromptUserToStartNewDeviceProcess();


        /// <summary>
        ///     Pops up the serial number entry keyboard then after the user enters a valid serial number, runs device
        ///     database setup, then finishes device setup by launching service join
        /// </summary>
        protected void PromptUserToEnterNewSerialNumber()
        {
            // The keyboard receives both a full serial number validator and a fragment validator,
            // and it hands the accepted value to OnSerialNumberEntered.
            new TouchScreenKeyboardOverlayVM(mInfo, TouchScreenKeyboardKeySets.SerialNumberEntry,
                    GUIStrings.SerialNumberEnter, string.Empty, OnSerialNumberEntered, 8,
                    SerialNumberValidator.IsValidSerialNumber, SerialNumberValidator.IsValidSerialNumberFragment)
                .Launch();
        }

        /// <summary>
        /// Reports problems only by throwing. Null or empty input throws ToolControlException,
        /// always tagged with the entry modal location rather than the location argument. A
        /// malformed serial number, or one whose device type does not suit this GUI, throws
        /// ToolControlValidationException tagged with location.
        /// </summary>
        protected void ValidateSerialNumber(string newSerialNumber, ConditionLocations location)
        {
            //this is already done by the keyboard and button enabled state, but that has happened here before, so we'll put a bullet in it
            if (string.IsNullOrEmpty(newSerialNumber))
            {
                throw new ToolControlException(
                    new ConditionInfo(ConditionCodes.NullOrEmptyParameter, ConditionLocations.SerialNumberEntryModal),
                    null);
            }

            //make sure we got as valid a serial number as we were expecting
            if (!SerialNumberValidator.IsValidSerialNumber(newSerialNumber))
            {
                throw new ToolControlValidationException(location, new List<ValidationError>()
                {
                    new ValidationError(-1, ValidationErrorTypes.LocationOutOfExpectedRange, FieldTypes.SerialNumber,
                        newSerialNumber)
                });
            }

            //make sure the location type found is something we can use for our gui (e.g. not a drawer) 
            LocationTypes locationType = SerialNumberValidator.GetDeviceInfoFromSerialNumber(newSerialNumber).Type;
            GuiTypes guiTypeForSerialNumber = locationType.GetGuiTypeFromLocationType();

            // A mismatched type is accepted when the serial number's GUI type equals this
            // program's, when it maps to RotaryTambour or Portal, or when this program is
            // LockerHub. For example, a LockerHub program accepts any valid serial number, while
            // any other mismatch is rejected.
            if (guiTypeForSerialNumber != mInfo.GuiType &&
                guiTypeForSerialNumber != GuiTypes.RotaryTambour &&
                guiTypeForSerialNumber != GuiTypes.Portal &&
                mInfo.GuiType != GuiTypes.LockerHub)
            {
                Log.Write(Log.Type.Error, $"User entered {guiTypeForSerialNumber} serial number for program running {mInfo.GuiType} gui type");

                throw new ToolControlValidationException(location, new List<ValidationError>()
                {
                    new ValidationError(-1, ValidationErrorTypes.LocationOutOfExpectedRange, FieldTypes.SerialNumber,
                        newSerialNumber, GUIStrings.SerialNumberDeviceTypeMismatch)
                });
            }
        }

        #endregion

        #region New Serial Number Setup

        protected void StoreNewSerialNumber(string newSerialNumber)
        {
            // The serial number is persisted first, so if that write throws, the in-memory
            // parameter is left unchanged.
            WriteNewSerialNumber(newSerialNumber);
            mInfo.DeviceParameters.SerialNumber = newSerialNumber;
        }

        protected abstract void WriteNewSerialNumber(string newSerialNumber);

        protected void OnSerialNumberEntered(string newSerialNumber)
        {
            Log.Write("User entered serial number " + newSerialNumber);

            // Validation and storage run inside the please-wait overlay, and
            // OnNoSerialNumberProvided is handed to that overlay as its callback.
            new PleaseWaitVM(() =>
                {
                    try
                    {
                        ValidateSerialNumber(newSerialNumber, ConditionLocations.SerialNumberEntryModal);

                        StoreNewSerialNumber(newSerialNumber);
                        // Once the new serial number is stored, the window is asked to
                        // reinitialize with it.
                        mInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>()
                            .Publish(new ReinitCustomInfo());
                    }
                    catch (ToolControlValidationException e)
                    {
                        // Only validation failures are caught here; the null-or-empty
                        // ToolControlException from ValidateSerialNumber is not caught.
                        OnInvalidSerialNumberProvided(e);
                    }
                }, GUIStrings.Initializing + ": " + GUIStrings.Database, mInfo, ConditionLocations.SerialNumberEntryModal,
                null, true, OnNoSerialNumberProvided)
                .Launch();
        }

        protected virtual void OnInvalidSerialNumberProvided(ToolControlValidationException e)
        {
            // Dismissing the error reopens the serial number keyboard for another attempt.
            new ErrorMessageOverlayVM(e, mInfo, PromptUserToEnterNewSerialNumber)
                .Launch();
        }

        protected virtual void OnNoSerialNumberProvided()
        {
            Shutdown("Serial number entry cancelled");
        }

        #endregion

        #region Join Service Management

        private void OnRejoinServiceResponse(bool response)
        {
            Log.Write($"User response {response}");

            // A yes answer builds resume info from the current device parameters, and a no answer
            // starts a fresh join with null info. The restart credentials are cleared whichever
            // answer was given, after the join info has been built.
            JoinServiceInfo joinInfo = response ? new JoinServiceInfo(mInfo.DeviceParameters) : null;

            ClearRejoinServiceCredentials();
            LaunchJoinService(joinInfo);
        }


        protected abstract void ClearRejoinServiceCredentials();

        protected abstract void NetworkSetupMenu(string title, Action finishedCallback);

        private void LaunchNetworkSetupMenu(Action finishedCallback)
        {
            NetworkSetupMenu(GUIStrings.NetworkSetup + ": " + GUIStrings.ServiceConnection, finishedCallback);
        }

        
        /// <summary>
        /// Every join started here reports back through OnInitJoinServiceCompleted.
        /// </summary>
        protected void LaunchJoinService(JoinServiceInfo joinInfo)
        {
            JoinServiceProcess(joinInfo,OnInitJoinServiceCompleted);
        }


        /// <summary>
        ///     Launches its own thread to go through the service connection checks, so need a callback to retrieve the results
        ///     when completed
        /// </summary>
        /// <param name="joinInfo">If the join service process is being restarted then the resume join service info to complete with</param>
        protected abstract void JoinServiceProcess(JoinServiceInfo joinInfo, Action<object> callback);

        private void OnInitJoinServiceCompleted(object result)
        {
            // The callback result is expected to be a ConditionInfo. A null result matches neither
            // condition below and is handled as a failure.
            ConditionInfo code = (ConditionInfo) result;
            Log.Write($"Result = {code?.DevInfo()}");

            if (code?.Condition == ConditionCodes.Success)
            {
                OnServiceJoinSuccess();
            }
            else if (code?.Condition == ConditionCodes.OperationRequested)
            {
                Log.Write("Service join requested restart, assuming it has things handled");
                //we assume we're clearly restarting, all the variable setting occurs in the join call (or on the device)
                //so nothing left to do except finish mucking around with our own house here in Gui land
            }
            else
            {
                OnServiceJoinFailure();
            }
        }

        protected virtual void OnServiceJoinSuccess() 
        {
            mInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Publish(new ReinitCustomInfo());
        }

        protected virtual void OnServiceJoinFailure()
        {
            // Until the first service connection has completed, the user may restart setup or shut
            // down; after that, the only outcome is a shutdown.
            if (!mInfo.DeviceParameters.InitialServiceConnectionCompleted)
            {
                new DialogOverlayVM(GUIStrings.ServiceConnectionRequired + "\n" + GUIStrings.SelectOptionPrompt, mInfo,
                        x =>
                        {
                            if (x)
                            {
                                Log.Write("User selected to re-enter serial number");

                                //clear the serial number and start setup over prompting for setup method
                                //in case they really want to change wifi
                                mInfo.DeviceParameters.SerialNumber = null;
                                // The serial number is now null, so this re-enters through
                                // PromptUserToStartNewDeviceProcess.
                                StartSetupProcess();
                            }
                            else
                            {
                                Log.Write($"User selected to shutdown");

                                Shutdown("Initialize join service failed");
                            }
                        }, GUIStrings.ChangeSerialNumber, GUIStrings.Shutdown)
                    .Launch();
            }
            else
            {
                new MessageOverlayVM(GUIStrings.ServiceConnectionRequired + "  " + GUIStrings.SystemShutdownWarning,
                        mInfo, () => Shutdown("Initialize join service failed"))
                    .Launch();
            }
        }

        #endregion

        protected void Shutdown(string reason)
        {
            // The shutdown request, carrying the reason, is published only after the user closes
            // the warning message.
            new MessageOverlayVM(GUIStrings.SystemShutdownWarning,
                    mInfo,
                    () => mInfo.EventManager.GetEvent<ShutdownRequestEvent>()
                        .Publish(new ShutdownRequestInfo(ShutdownTypes.ShutdownApp,
                            reason)))
                .Launch();
        }
    }
}
