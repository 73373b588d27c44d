/*
 * Reads a smart battery over I2C and turns the readings into a health record that can be sent to
 * the PC. ATC_Batt_2_04850A wraps the raw device: plain words are read directly by command code.
 * Extended words are fetched by writing the sub-command to ManufacturerAccess, pausing, then
 * reading that register back. ATC_Batt_Manager calls the request-communication action before every
 * device access and stores each reading in a GenericHealth keyed by health code. Its charge
 * properties are computed from those stored values, so they reflect the last UpdateHealth, not
 * live reads.
 */
using System;
using System.Collections.Generic;

using ToolControlHardware.LockBoardPi.BoardHardware;
using ToolControlHardware.Communication.Commands;

using CMD = ToolControlHardware.Batteries.ATC_Batt_2_04850A.Commands;

namespace ToolControlHardware.LockBoardPi.PowerSystem {
  public class ATC_Batt_2_04850A : AbstractI2cDeviceManager {
    protected override int ResetDuration_MS { get; } = 0;
    protected override int ResetRecoveryDuration_MS { get; } = 0;

    public ATC_Batt_2_04850A(byte address, II2cProvider i2cHal) : base(address, i2cHal) { }

    //In Little Endian format
    public Int32 ReadWord(CMD command) {
      return ReadWord((byte)command, 2);
    }

    //In Little Endian format
    public Int32 ReadExtendedWord(CMD command) {
      // The sub-command is written as the low byte with a zero high byte. The 60 ms pause
      // separates that write from the read-back of the same register, which then returns the
      // extended value.
      Write(CMD.ManufacturerAccess, new byte[] { (byte)command, 0 });
      System.Threading.Thread.Sleep(60);
      return ReadWord(CMD.ManufacturerAccess);
    }

    #region Helper Funcitons
    private void Write(CMD command, byte[] writeBuffer) {
      DeviceWriteWithRetry((byte)command, writeBuffer, 2);
    }
    #endregion Helper Funcitons
  }

  public class ATC_Batt_Manager : Batteries.IBattery {
    private readonly ATC_Batt_2_04850A mDevice;
    private readonly Action mRequestCommunication;

    public PeripheralIds Peripheral { get; }
    public GenericHealth<PeripheralHealthCodes> Health { get; }

    public ATC_Batt_Manager(ATC_Batt_2_04850A device, Action requestCommunication, PeripheralIds peripheral) {
      mDevice = device;
      mRequestCommunication = requestCommunication;
      Peripheral = peripheral;
      Health = new GenericHealth<PeripheralHealthCodes>();
    }

    public void UpdateHealth() {
      // Each read replaces the stored value for its code. If a read throws, codes already read
      // keep their new values and the rest keep the old ones.
      Health.Add(PeripheralHealthCodes.BatteryVoltage, ReadWord(CMD.Voltage));
      Health.Add(PeripheralHealthCodes.BatteryCurrent, ReadWord(CMD.Current));
      Health.Add(PeripheralHealthCodes.Temperature, ReadWord(CMD.Temperature));
      Health.Add(PeripheralHealthCodes.ChargeLevel, ReadWord(CMD.ChargeLevel));
      Health.Add(PeripheralHealthCodes.ChargeCapacity, ReadWord(CMD.ChargeCapacity));
      Health.Add(PeripheralHealthCodes.ManufactureDate, ReadWord(CMD.ManufactureDate));
      Health.Add(PeripheralHealthCodes.SerialNumber, ReadWord(CMD.SerialNumber));

      Health.Add(PeripheralHealthCodes.SafetyStatus, ReadExtendedWord(CMD.SafetyStatus));
      Health.Add(PeripheralHealthCodes.ChargingStatus, ReadExtendedWord(CMD.ChargingStatus));
    }


    public int? ChargingStatus => Health.GetValue(PeripheralHealthCodes.ChargingStatus);
    public int? SafetyStatus => Health.GetValue(PeripheralHealthCodes.SafetyStatus);
    /// <summary>
    /// Before any reading is stored, level 0 and capacity 10000 give a percentage of 0. For
    /// example, 4500 of 9000 gives Math.Round(50.0) = 50.
    /// </summary>
    public int ChargeLevel => Health.GetValue(PeripheralHealthCodes.ChargeLevel) ?? 0;
    public int ChargeCapacity => Health.GetValue(PeripheralHealthCodes.ChargeCapacity) ?? 10000;
    public int ChargePercentage => (int)Math.Round(100.0 * ChargeLevel / ChargeCapacity);

    /// <summary>
    /// Public raw read by register byte; it still calls the request-communication action first,
    /// like the private reads.
    /// </summary>
    public int ReadWord(byte command) {
      mRequestCommunication();
      return mDevice.ReadWord(command, 2);
    }

    private int ReadWord(CMD command) {
      mRequestCommunication();
      return mDevice.ReadWord(command);
    }

    private int ReadExtendedWord(CMD command) {
      mRequestCommunication();
      return mDevice.ReadExtendedWord(command);
    }

    public void SendToPC(Action<HardwareCommands, byte[]> commandSend) {
      commandSend?.Invoke(HardwareCommands.BatteryControlStatusResponse, GetHealthData());
    }

    /// <summary>
    /// The payload is the peripheral id byte followed by three bytes for each stored health code,
    /// in the order GenericHealth.GetData yields them.
    /// </summary>
    private byte[] GetHealthData() {
      var list = new List<byte> { (byte)Peripheral };
      list.AddRange(Health.GetData());
      return list.ToArray();
    }
  }
}
