using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.PC_Communication;
using System;

namespace ToolControlHardware.LockBoardPi.CameraSystem
{
    /// <summary>
    /// A new instance is created for each message; ProcessData must run before LogData or Execute.
    /// </summary>
    public class SetCameraPowerStateHandler : ICommandHandler
    {
        #region Interface
        public bool BootModeSupport => false;
        #endregion

        #region Constructor
        public SetCameraPowerStateHandler(CameraManager manager)
        {
            mManager = manager;
        }
        #endregion

        #region Fields
        /// <summary>
        /// A camera number of 255 applies the command to every camera.
        /// </summary>
        private const int CAM_NUM_FOR_ALL_CAMS = 255;

        private readonly CameraManager mManager;
        private SetCameraPowerStateDataFields.SetCameraPowerStateMode mMode;
        private int mCamNum;
        #endregion

        #region Methods
        /// <summary>
        /// Collect values for mode and cam num parameters
        /// </summary>
        /// <param name="data">Incoming data</param>
        public void ProcessData(byte[] data)
        {
            // data needs at least 2 bytes: data[0] is the mode and data[1] is the camera number,
            // 0–255.
            mMode = (SetCameraPowerStateDataFields.SetCameraPowerStateMode)data[0];
            mCamNum = (int)data[1];
        }

        /// <summary>
        /// String representation of all data in object
        /// </summary>
        /// <returns>Data to log to comms monitor</returns>
        public string LogData()
        {
            if (mCamNum == CAM_NUM_FOR_ALL_CAMS)
            {
                return $"{nameof(mMode)}={mMode}; {nameof(mCamNum)}={"APPLY_TO_ALL_CAMERAS"};";
            }
            else
            {
                return $"{nameof(mMode)}={mMode}; {nameof(mCamNum)}={mCamNum};";
            }
        }

        /// <summary>
        /// Command implementation. Will execute using CameraManager class.
        /// The switch and set camera number are both handled in this command.
        /// </summary>
        /// <returns>Response code from executing this command</returns>
        public HardwareResponseCodes Execute()
        {
            HardwareResponseCodes executionResult = HardwareResponseCodes.Success;
            // Sleep ignores the camera number and always reports Success; an unknown mode byte
            // gives BadData.
            switch (mMode)
            {
                case SetCameraPowerStateDataFields.SetCameraPowerStateMode.Sleep:
                    mManager.Sleep();
                    break;
                case SetCameraPowerStateDataFields.SetCameraPowerStateMode.On:
                    executionResult = SetCamera(true, mCamNum);
                    break;
                case SetCameraPowerStateDataFields.SetCameraPowerStateMode.Off:
                    executionResult = SetCamera(false, mCamNum);
                    break;
                default:
                    executionResult = HardwareResponseCodes.BadData;
                    break;
            }
            return executionResult;
        }

        /// <summary>
        /// Collect the response code and fire off a simple response
        /// </summary>
        /// <param name="sendMessage">Message sending action</param>
        public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
        {
            // Runs Execute again, so calling Execute and then Respond switches the outputs twice.
            HardwareResponseCodes code = Execute();
            // Send command for handling the response processing
            ResponseHandler commandResponse = new ResponseHandler(code, null);
            commandResponse.Respond(sendMessage);
        }

        /// <summary>
        /// Helper to ensure both data variables are within the boundaries
        /// </summary>
        /// <param name="isOn">Is the switch turning on</param>
        /// <param name="camNum">Camera turning on or off</param>
        /// <returns>Execution status</returns>
        private HardwareResponseCodes SetCamera(bool isOn, int camNum)
        {
            HardwareResponseCodes executionResult = HardwareResponseCodes.Success;
            // The all-cameras path always reports Success.
            if (camNum == CAM_NUM_FOR_ALL_CAMS)
            {
                mManager.SetAllCameras(isOn);
            }
            else if (!mManager.SetCamera(isOn, camNum))
            {
                executionResult = HardwareResponseCodes.BadData;
            }
            return executionResult;
        }
        #endregion
    }
}
