/*
 * Drives camera power, sleep and fast-boot lines through caller-supplied delegates and runs a UDP
 * listener that relays camera messages to the PC and handles system-mode handshakes. Start either
 * switches every control off (bypass mode) or launches the background receive loop, which Dispose
 * cancels. OnSystemModeChanged records a pending mode and starts a timeout timer; the receive loop
 * confirms it when a camera reports the same mode, or Timer_Elapsed reports CameraFault instead.
 * mLockObject guards the pending flag and response callback shared by the UDP task, the timer
 * thread and callers. Each datagram processed without an exception gets a one-byte reply carrying
 * the current mode.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ToolBoxLockBoard;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.PC_Communication;
using Timer = System.Timers.Timer;

namespace ToolControlHardware.LockBoardPi.CameraSystem
{
    public class CameraManager
    {
        #region Constructor


        /// <summary>
        /// InitPower sizes mCameraStates from powerControllers, so that array fixes how many camera
        /// numbers SetCamera accepts for the life of the object.
        /// </summary>
        public CameraManager(Action<bool> sleepController, Action<bool>[] powerControllers,
                             Action<bool> fastBootController, bool bypassAllOperations)
        {
            mBypassAllOperations = bypassAllOperations;
            mFastBootController = fastBootController;
            InitPower(sleepController, powerControllers);
        }
        #endregion

        #region Start/Dispose
        /// <summary>
        /// Starts the camera communications handler.
        /// </summary>
        /// <param name="sendCommandCallback">
        /// The callback that this class will use when it needs to send a message to the PC.
        /// </param>
        /// <param name="setFrontLeds">
        /// The callback that sets the state of the Front LEDs.
        /// </param>
        public void Start(Action<HardwareCommands, byte[]> sendCommandCallback, Action<bool> setFrontLeds)
        {
            // In bypass mode the receive loop and response timer are never created;
            // OnSystemModeChanged, Wake and the wait methods check mBypassAllOperations before
            // they would touch them.
            if (mBypassAllOperations)
            {
                DisplayLogHelper.Add(LOG_PREFIX, "SETTING CAMERA POWER TO DISABLED FOR BYPASS MODE", "-");
                for (int i = 0; i < mPowerControllers.Length; i++)
                {
                    mPowerControllers[i](false);
                }
                mSleepController(false);
                mFastBootController(false);
            }
            else
            {
                StartCommunication(sendCommandCallback, setFrontLeds);
            }
        }

        /// <summary>
        /// Only communication is torn down; camera power, sleep and fast-boot outputs keep their
        /// last driven states.
        /// </summary>
        public void Dispose()
        {
            DisposeCommunication();
        }
        #endregion

        #region Communication

        private const string LOG_PREFIX = "CAM";
        private const string NO_DATA_ANNOTATION = "-";
        private const int PORT_NUM = 11000;
        private const int CAM_RESPONSE_TIMEOUT_MS = 5000;
        /// <summary>
        /// Top bit of the reply byte marks a mode change still awaiting confirmation; a mode with
        /// value 3 would be sent as 0x83 while pending and 0x03 once confirmed.
        /// </summary>
        private const byte IS_PENDING_REPLY_MASK = 0x80;
        private readonly object mLockObject = new object();

        /// <summary>
        /// Last mode requested by OnSystemModeChanged; the reply byte and the confirmation check in
        /// ProcessMessage both read it.
        /// </summary>
        private SystemModes mCurrentMode;
        /// <summary>
        /// True from OnSystemModeChanged until either a matching camera report or the response
        /// timeout clears it.
        /// </summary>
        private bool mIsModePending;
        private Action<bool> mSetFrontLeds;

        private CancellationTokenSource mCancelTokenSource;
        private Action<HardwareResponseCodes> mResponseCallback;
        private Timer mResponseTimer;

        private void StartCommunication(Action<HardwareCommands, byte[]> sendCommandCallback, Action<bool> setFrontLeds)
        {
            mSetFrontLeds = setFrontLeds;
            // Created stopped; System.Timers.Timer repeats by default, which is why Timer_Elapsed
            // stops it explicitly.
            mResponseTimer = new Timer(CAM_RESPONSE_TIMEOUT_MS);
            mResponseTimer.Elapsed += Timer_Elapsed;
            mCancelTokenSource = new CancellationTokenSource();

            // The loop runs on a thread-pool task that nothing awaits, so failures inside it
            // surface only through the log.
            Task.Run(async () =>
            {
                using (var udpClient = new UdpClient(PORT_NUM))
                {
                    while (!mCancelTokenSource.IsCancellationRequested)
                    {
                        try
                        {
                            var receivedResults = await udpClient.ReceiveAsync().WithCancellation(mCancelTokenSource.Token);
                            // Any incoming datagram means a camera is talking, so fast boot is
                            // turned off; FastBootUpdate does nothing if it is already off.
                            FastBootUpdate(false);
                            ProcessMessage(receivedResults.Buffer, sendCommandCallback);

                            // Built after ProcessMessage so a message that just confirmed the
                            // pending mode gets a reply with the pending bit already cleared.
                            byte modeReply = (byte)mCurrentMode;
                            if (mIsModePending)
                            {
                                modeReply |= IS_PENDING_REPLY_MASK;
                            }
                            // Use the received port number for the return trip. This should
                            // allow the PC to change the port it is listening on.
                            IPEndPoint replyEndPoint = new IPEndPoint(receivedResults.RemoteEndPoint.Address, PORT_NUM);
                            // Replies are logged only while a mode change is pending; the reply
                            // goes to the sender's address but always on PORT_NUM, not the
                            // sender's source port.
                            if (mIsModePending)
                            {
                                DisplayLogHelper.Add(LOG_PREFIX, $"{mCurrentMode} (PENDING)",
                                                     new byte[] { modeReply }, true);
                            }
                            await udpClient.SendAsync(new[] { modeReply }, 1, replyEndPoint).WithCancellation(mCancelTokenSource.Token);
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from one datagram, including an empty one that fails at
                            // message[0], are logged and the loop carries on with the next
                            // receive.
                            DisplayLogHelper.Add(LOG_PREFIX, ex.ToString(), "-");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Cancelling before disposing the token source lets the receive loop observe the request;
        /// detaching Elapsed before disposing the timer keeps a late tick from reaching
        /// Timer_Elapsed.
        /// </summary>
        private void DisposeCommunication()
        {
            if (mCancelTokenSource != null)
            {
                mCancelTokenSource.Cancel();
                mCancelTokenSource.Dispose();
                mCancelTokenSource = null;
            }

            if (mResponseTimer != null)
            {
                mResponseTimer.Stop();
                mResponseTimer.Elapsed -= Timer_Elapsed;
                mResponseTimer.Dispose();
                mResponseTimer = null;
            }
        }

        /// <summary>
        /// The first byte is the command and the rest is its data: a message {cmd, a, b} yields
        /// data {a, b}.
        /// </summary>
        private void ProcessMessage(byte[] message, Action<HardwareCommands, byte[]> sendCommandCallback)
        {
            CameraCommands commandId = (CameraCommands)message[0];
            byte[] data = new byte[message.Length - 1];
            Array.Copy(message, 1, data, 0, data.Length);

            // RequestMode needs no handling here; the receive loop's reply byte already carries
            // the current mode and pending bit.
            if (commandId.Equals(CameraCommands.RequestMode))
            {
                if (mIsModePending)
                {
                    DisplayLogHelper.Add(LOG_PREFIX, commandId, string.Empty, data);
                }
            }
            else if (commandId.IsPassthroughToPc())
            {
                DisplayLogHelper.Add(LOG_PREFIX, commandId, string.Empty, data);
                // The camera command's numeric value is reused unchanged as the HardwareCommands
                // value sent to the PC.
                sendCommandCallback?.Invoke((HardwareCommands)commandId, data);
            }
            else if (commandId.IsSystemMode())
            {
                // CameraCommands and SystemModes are compared by numeric value, so a mode report
                // only confirms when the two enums share that value.
                if ((int)commandId == (int)mCurrentMode) // If the responding mode is what we want...
                {
                    // The lock makes confirmation and Timer_Elapsed mutually exclusive: whichever
                    // clears mIsModePending first decides, so each pending request gets exactly
                    // one of Success or CameraFault.
                    lock (mLockObject)
                    {
                        if (mIsModePending) // ... and we're waiting for it...
                        {
                            mResponseTimer.Stop(); // ... cancel the response timeout...
                            DisplayLogHelper.Add(LOG_PREFIX, $"{commandId} (CONFIRMED)", data);
                            mResponseCallback?.Invoke(HardwareResponseCodes.Success);
                            mIsModePending = false;
                        }
                        else
                        {
                            DisplayLogHelper.Add(LOG_PREFIX, commandId.ToString(), data); // ... otherwise, it's coming in
                                                                                          // unsolicited, so ignore it.
                        }
                    }
                }
                else // Otherwise, it's either just a graceful camera goodbye or the same camera coming back from
                {    // the other mode (down below for ex.)
                    DisplayLogHelper.Add(LOG_PREFIX, $"{commandId} (EXPECTED {mCurrentMode})", data);
                }
            }
            else if (commandId.IsDrawerStateChange())
            {
                DisplayLogHelper.Add(LOG_PREFIX, commandId.ToString(), data);
                // Same length as the message, with byte 0 replaced by the drawer-state byte: {cmd,
                // x, y} becomes {state, x, y}.
                byte[] responseData = new byte[message.Length];
                responseData[0] = commandId.GetDrawerStateData();
                // Original boot messages contain other data, it is not clear whether the
                // filter board currently looks at the data, so just pass it through.
                Array.Copy(message, 1, responseData, 1, message.Length - 1);
                // LED errors are caught inside SetFrontLeds so the BoxStatus forwarding on the
                // next line still happens.
                SetFrontLeds(commandId.IsFrontLedsOn());
                sendCommandCallback?.Invoke(HardwareCommands.BoxStatus, responseData);
            }
            else if (commandId == CameraCommands.HardwareCommand_SetCameraPowerState)
            {
                // The first five data bytes are skipped, so the mode comes from message[6] and the
                // camera number from message[7]; the resulting response code is only logged, not
                // sent back.
                SetCameraPowerStateHandler handler = new SetCameraPowerStateHandler(this);
                handler.ProcessData(data.Skip(5).ToArray());
                DisplayLogHelper.Add(LOG_PREFIX, commandId, handler.LogData(), data);
                HardwareResponseCodes responseCode = handler.Execute();
                DisplayLogHelper.Add(LOG_PREFIX, responseCode.ToString(), "-");
            }
            else
            {
                DisplayLogHelper.Add(LOG_PREFIX, $"UNKNOWN COMMAND: {message[0]}", data);
            }
        }

        /// <summary>
        /// Set the camera mode from this board to the individual cameras.
        /// </summary>
        public void OnSystemModeChanged(SystemModes mode, Action<HardwareResponseCodes> responseCallback)
        {
            // Only one mode change can be outstanding because there is a single slot for its
            // callback; a second request while pending is answered Busy immediately.
            lock (mLockObject)
            {
                if (mBypassAllOperations)
                {
                    responseCallback?.Invoke(HardwareResponseCodes.Success);
                }
                else if (mIsModePending)
                {
                    // Cameras hasn't responded to the last command yet, we don't have anywhere to put another
                    // response callback, so just tell the PC to try again later.
                    responseCallback?.Invoke(HardwareResponseCodes.Busy);
                }
                else
                {
                    // Callback, mode and pending flag are all set under the lock before the timer
                    // starts, so a confirmation arriving on the UDP thread sees a complete
                    // request.
                    mResponseCallback = responseCallback;
                    mCurrentMode = mode;
                    mIsModePending = true;
                    // We will start the timer to give the cams some time to wake up. If the heart beat is not
                    // received by the timer interval, we will send a cam fault response to the PC. The cams will
                    // send their heart beat at an interval until they receive a confirmation, so it is possible
                    // for an overlapping cmd from us, so ignore a cam response if we're not pending on a
                    // command.
                    mResponseTimer.Start();
                }
            }
        }

        /// <summary>
        /// Stopping first prevents repeat ticks; the pending check under the lock skips the fault
        /// if a confirmation won the race just before.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            mResponseTimer.Stop();
            lock (mLockObject)
            {
                if (mIsModePending)
                {
                    mIsModePending = false;
                    mResponseCallback?.Invoke(HardwareResponseCodes.CameraFault);
                }
            }
        }

        /// <summary>
        /// Exceptions from the LED delegate are logged rather than thrown, keeping them out of
        /// ProcessMessage.
        /// </summary>
        private void SetFrontLeds(bool isOn)
        {
            try
            {
                mSetFrontLeds?.Invoke(isOn);
            }
            catch (Exception ex)
            {
                DisplayLogHelper.Add(LOG_PREFIX, "SetFrontLeds: " + ex.Message, "-");
            }
        }

        #endregion

        #region options

        /// <summary>
        /// Fixed at construction; when true, power, sleep and mode operations report success
        /// without driving hardware.
        /// </summary>
        private readonly bool mBypassAllOperations;

        #endregion

        #region Power

        private const bool CAMERA_POWER_ON_FOR_BYPASS = false;

        private Action<bool> mSleepController;
        private Action<bool>[] mPowerControllers;
        /// <summary>
        /// Last commanded power state per camera, index camNum - 1; it records what was driven, not
        /// what the hardware reports.
        /// </summary>
        private bool[] mCameraStates;
        /// <summary>
        /// Last sleep state successfully applied by SleepUpdate; WaitForSleep polls it.
        /// </summary>
        private bool mSleep;

        private void InitPower(Action<bool> sleepController, Action<bool>[] powerControllers)
        {
            mSleepController = sleepController;
            mPowerControllers = powerControllers;
            mCameraStates = new bool[powerControllers.Length];
        }

        /// <summary>
        /// camNum is 1-based; with four controllers, 4 maps to index 3 while 0 or 5 return false. A
        /// sleeping system is woken first, and the result of that SleepUpdate is not checked.
        /// </summary>
        public bool SetCamera(bool isOn, int camNum, bool suppressLogging = false)
        {
            bool isSuccess;

            if (mBypassAllOperations)
            {
                // Stubbed for now.
                isSuccess = true;
            }
            else if ((camNum > 0) && (camNum <= mCameraStates.Length))
            {
                if (mSleep)
                {
                    SleepUpdate(false);
                }

                int idx = camNum - 1;
                mPowerControllers[idx](isOn);
                mCameraStates[idx] = isOn;
                if (!suppressLogging)
                {
                    DisplayLogHelper.Add(LOG_PREFIX, $"CAM{camNum} => {(isOn ? "ON" : "OFF")}", NO_DATA_ANNOTATION);
                }
                isSuccess = true;
            }
            else
            {
                isSuccess = false;
            }
            return isSuccess;
        }

        /// <summary>
        /// Each camera is switched with logging suppressed so a single summary line is written.
        /// </summary>
        public void SetAllCameras(bool isOn)
        {
            if (mBypassAllOperations)
            {
                // Stubbed for now.
            }
            else
            {
                for (int camNum = 1; camNum <= mCameraStates.Length; camNum++)
                {
                    SetCamera(isOn, camNum, true);
                }

                DisplayLogHelper.Add(LOG_PREFIX, $"ALL CAMS => {(isOn ? "ON" : "OFF")}", NO_DATA_ANNOTATION);
            }
        }

        /// <summary>
        /// Fast boot is turned off before entering sleep.
        /// </summary>
        public void Sleep()
        {
            if (mBypassAllOperations)
            {
                // Stubbed for now.
            }
            else
            {
                FastBootUpdate(false);
                SleepUpdate(true);
            }

        }

        /// <summary>
        /// Fast boot is asserted only when leaving sleep; SleepUpdate(false) runs either way and
        /// its result goes to the callback.
        /// </summary>
        public void Wake(Action<HardwareResponseCodes> callback = null)
        {
            if (mBypassAllOperations)
            {
                callback?.Invoke(HardwareResponseCodes.Success);
            }
            else
            {
                if (mSleep)
                {
                    FastBootUpdate(true);
                }
                HardwareResponseCodes responseCode = SleepUpdate(false);
                callback?.Invoke(responseCode);
            }
        }

        private const string DEBUG_PROPERTY_IS_SLEEP = "mSleep";

        /// <summary>
        /// mSleep changes only after the controller call returns, so a failing delegate leaves it
        /// unchanged and yields CameraSleepFailed instead of throwing.
        /// </summary>
        private HardwareResponseCodes SleepUpdate(bool isSleep)
        {
            try
            {
                mSleepController(isSleep);
                DisplayLogHelper.Add(LOG_PREFIX, $"{DEBUG_PROPERTY_IS_SLEEP}: {mSleep} => {isSleep}", NO_DATA_ANNOTATION);
                mSleep = isSleep;
                return HardwareResponseCodes.Success;
            }
            catch(Exception ex)
            {
                DisplayLogHelper.Add(LOG_PREFIX, "SleepUpdate failed: " + ex.Message, NO_DATA_ANNOTATION);
                return HardwareResponseCodes.CameraSleepFailed;
            }
        }

        private const int SLEEP_POWER_CHANGE_TIMEOUT_MS = 15000;
       
        /// <summary>
        /// Blocks the calling thread, polling mSleep for up to 15 seconds.
        /// </summary>
        public void WaitForSleep(Action<HardwareResponseCodes> callback)
        {
            if (mBypassAllOperations)
            {
                callback?.Invoke(HardwareResponseCodes.Success);
                return;
            }
            WaitForCondition(() => mSleep,
                             callback,
                             HardwareResponseCodes.StateChangeFailure,
                             SLEEP_POWER_CHANGE_TIMEOUT_MS);
        }

        private const int POWER_CHANGE_TIMEOUT_MS = 15000;
        public void WaitForPowerDown(Action<HardwareResponseCodes> callback)
        {
            if (mBypassAllOperations)
            {
                callback(HardwareResponseCodes.Success);
                return;
            }
            // Satisfied when every recorded camera state is off; with zero cameras All returns
            // true at once.
            WaitForCondition(() => mCameraStates.All(s => !s),
                             callback,
                             HardwareResponseCodes.StateChangeFailure,
                             POWER_CHANGE_TIMEOUT_MS);
        }

        /// <summary>
        /// Set by the timer thread and polled by WaitForCondition, hence volatile; each call resets
        /// it at the start.
        /// </summary>
        private volatile bool mHasTimedOut;
        /// <summary>
        /// Polls every 50 ms until the condition holds or the timer fires, then re-evaluates the
        /// condition, so a condition met at the moment of timeout still reports Success; met after
        /// 120 ms, it returns Success after about three polls.
        /// </summary>
        private void WaitForCondition(Func<bool> isConditionMet,
                                      Action<HardwareResponseCodes> callback,
                                      HardwareResponseCodes timeoutCode,
                                      int timeout_ms = 15000)
        {
            mHasTimedOut = false;
            Timer timer = new Timer() { Interval = timeout_ms };
            timer.Elapsed += TimerElapsedHandler;

            timer.Start();
            while (!mHasTimedOut && !isConditionMet())
            {
                Thread.Sleep(50);
            }
            timer.Stop();
            timer.Elapsed -= TimerElapsedHandler;
            timer.Dispose();
            timer = null;

            if (isConditionMet())
            {
                callback?.Invoke(HardwareResponseCodes.Success);
            }
            else
            {
                callback?.Invoke(timeoutCode);
            }
        }

        private readonly Action<bool> mFastBootController;
        private bool mFastBoot = false;

        private const string DEBUG_PROPERTY_IS_FAST_BOOT = "isFastBoot";

        /// <summary>
        /// Calls the controller only on a change, and records the new state only after the call
        /// returns; errors are logged, not thrown.
        /// </summary>
        private void FastBootUpdate(bool isFastBoot)
        {
            try
            {
                if (isFastBoot != mFastBoot)
                {
                    mFastBootController(isFastBoot);
                    DisplayLogHelper.Add(LOG_PREFIX, $"{DEBUG_PROPERTY_IS_FAST_BOOT} = {isFastBoot}", NO_DATA_ANNOTATION);
                    mFastBoot = isFastBoot;
                }
            }
            catch(Exception ex)
            {
                DisplayLogHelper.Add(LOG_PREFIX, "FastBootUpdate failed: " + ex.Message, NO_DATA_ANNOTATION);
            }
        }

        /// <summary>
        /// Runs on a timer thread; only sets the flag that the WaitForCondition loop checks.
        /// </summary>
        private void TimerElapsedHandler(object sender, ElapsedEventArgs args)
        {
            mHasTimedOut = true;
        }

        #endregion
    }
}
