/*
 * Handles the PC command that switches battery eject mode. ProcessData records the on/off request,
 * and Respond applies it through the callback before replying Success. Respond must follow
 * ProcessData, since the flag is set only there.
 */
using System;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.PC_Communication;

namespace ToolControlHardware.LockBoardPi.PowerSystem {
  public class BatteryEjectModeHandler : ICommandHandler {
    public bool BootModeSupport { get; } = false;
    private readonly Action<bool> mSetEjectModeCallback;

    private bool mIsActivating;

    public BatteryEjectModeHandler(Action<bool> setEjectModeCallback) {
      mSetEjectModeCallback = setEjectModeCallback;
    }

    public void ProcessData(byte[] data) {
      // Any non-zero first byte means activate; an empty payload throws.
      mIsActivating = (data[0] != 0);
    }

    public string LogData() {
      return $"{nameof(mIsActivating)}={mIsActivating}";
    }

    public void Respond(Action<HardwareCommands, byte[], String> sendMessage) {
      mSetEjectModeCallback?.Invoke(mIsActivating);
      var response = new ResponseHandler(HardwareResponseCodes.Success);
      response.Respond(sendMessage);
    }
  }
}
