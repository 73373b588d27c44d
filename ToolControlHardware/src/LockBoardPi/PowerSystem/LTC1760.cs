/*
 * Drives a charger chip at fixed I2C address 0x0A and defines the register codes and bit masks for
 * its state words. Reads return two-byte little-endian words. Writes go through the base class's
 * DeviceWriteWithRetry, and the public Write wraps that in InvokeWithVerification with the
 * caller's check.
 */
using System;

using ToolControlHardware.LockBoardPi.BoardHardware;

using CMD = ToolControlHardware.LockBoardPi.PowerSystem.LTC1760.Commands;

namespace ToolControlHardware.LockBoardPi.PowerSystem {
  public class LTC1760 : AbstractI2cDeviceManager {
    #region Device Constants
    [Flags]
    public enum LTCFlags {
      PowerOff = 0x8000
    }
    public enum Commands {
      BatterySystemState = 0x01,
      BatterySystemStateCont = 0x02,
      LTC = 0x3C
    }

    [Flags]
    public enum BatterySystemStateFlags {
      /// <summary>
      /// These masks are tested against the word read from BatterySystemState. For example, 0x1011
      /// has SmbBat1, ChargeBat1 and PresentBat1 set.
      /// </summary>
      SmbBat2 = 0x2000,
      SmbBat1 = 0x1000,
      PowerByBat2 = 0x0200,
      PowerByBat1 = 0x0100,
      ChargeBat2 = 0x0020,
      ChargeBat1 = 0x0010,
      PresentBat2 = 0x0002,
      PresentBat1 = 0x0001
    }

    [Flags]
    public enum BatterySystemStateContFlags {
      /// <summary>
      /// These masks are tested against the word read from BatterySystemStateCont. For example,
      /// 0x0003 means AC_Present and PowerNotGood.
      /// </summary>
      CalibrateBat2 = 0x0200,
      CalibrateBat1 = 0x0100,
      Calibrate = 0x0040,
      ChargerPowerOnReset = 0x0020,
      ChargingInhibit = 0x0010,
      CalibrateRequest = 0x0008,
      CalibrateRequestSupport = 0x0004,
      PowerNotGood = 0x0002,
      AC_Present = 0x0001
    }
    #endregion Device Constants

    protected override int ResetDuration_MS { get; } = 0;
    protected override int ResetRecoveryDuration_MS { get; } = 0;

    public LTC1760(II2cProvider i2cHal) : base(0x0A, i2cHal) { }

    //In Little Endian format
    public Int32 ReadWord(CMD command) {
      return ReadWord((byte)command, 2);
    }

    #region Helper Funcitons
    /// <summary>
    /// Outside callers reach this only through the verified overload below.
    /// </summary>
    private void Write(CMD command, byte[] writeBuffer) {
      DeviceWriteWithRetry((byte)command, writeBuffer, 2);
    }

    public void Write(CMD command, byte[] writeBuffer, Func<bool> isVerified) {
      InvokeWithVerification(() => {
        Write(command, writeBuffer);
      }, isVerified);
    }
    #endregion Helper Funcitons
  }
}
