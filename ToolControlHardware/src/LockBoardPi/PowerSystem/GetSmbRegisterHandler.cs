/*
 * Answers a PC request to read one SMBus register from a charger chip or a battery slot behind one
 * of four charge circuits. ProcessData decodes three bytes into circuit, target and register.
 * Respond maps the circuit to a charger index 0–3, reads through PowerSystemManager and replies
 * Success with the value's bytes. The two calls must run in that order on the same instance,
 * because the decoded fields are shared between them.
 */
using System;
using Common;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.PC_Communication;

namespace ToolControlHardware.LockBoardPi.PowerSystem {
  public class GetSmbRegisterHandler : GetSmbRegister, ICommandHandler {
    public bool BootModeSupport { get; } = false;
    private readonly PowerSystemManager mManager;

    public GetSmbRegisterHandler(PowerSystemManager manager) {
      mManager = manager;
    }

    private GetSmbRegister.ChargeCircuit mChargeCircuit;
    private GetSmbRegister.SmbTargetDevices mTargetDevice;
    private int mSmbusCommand;

    public string LogData() {
      return $"{nameof(mChargeCircuit)}={mChargeCircuit}; {nameof(mTargetDevice)}={mTargetDevice}; {nameof(mSmbusCommand)}={mSmbusCommand};";
    }

    public void ProcessData(byte[] data) {
      // Needs at least three bytes. The values are cast to the enums without range checks, so an
      // unknown circuit or target fails only later, in Respond.
      mChargeCircuit = (GetSmbRegister.ChargeCircuit)data[0];
      mTargetDevice = (GetSmbRegister.SmbTargetDevices)data[1];
      mSmbusCommand = data[2];
    }

    public void Respond(Action<HardwareCommands, byte[], String> sendMessage) {
      int whichCharger;
      // The UPS charger is index 0 and the external chargers are 1–3. Any other value throws
      // NotSupportedException, and no response is sent.
      switch(mChargeCircuit) {
        case GetSmbRegister.ChargeCircuit.ChargerUPS:
          whichCharger = 0;
          break;
        case GetSmbRegister.ChargeCircuit.Charger01:
          whichCharger = 1;
          break;
        case GetSmbRegister.ChargeCircuit.Charger02:
          whichCharger = 2;
          break;
        case GetSmbRegister.ChargeCircuit.Charger03:
          whichCharger = 3;
          break;
        default:
          throw new NotSupportedException($"{nameof(mChargeCircuit)}={mChargeCircuit}");
      }

      int value;
      switch(mTargetDevice) {
        case GetSmbRegister.SmbTargetDevices.ChargingChip:
          value = mManager.ChargerRead(whichCharger, (byte)mSmbusCommand);
          break;
        case GetSmbRegister.SmbTargetDevices.BatterySlot1:
          // Battery slot numbers passed to the manager start at 1, not 0.
          value = mManager.BatteryRead(whichCharger, 1, (byte)mSmbusCommand);
          break;
        case GetSmbRegister.SmbTargetDevices.BatterySlot2:
          value = mManager.BatteryRead(whichCharger, 2, (byte)mSmbusCommand);
          break;
        default:
          throw new NotSupportedException($"{nameof(mTargetDevice)}={mTargetDevice}");
      }

      var response = new ResponseHandler(HardwareResponseCodes.Success, value.GetBytes());
      response.Respond(sendMessage);
    }
  }
}
