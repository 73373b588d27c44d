/*
 * Tracks a battery controller with up to two UPS slots and six external slots, using peripheral
 * health payloads to keep it current. ExtractFromHealthPayload parses code and value records into
 * a fixed eight-entry BatteryDisplay array and into controller-wide fields. After a BatteryControl
 * payload it calls Refresh, which recomputes the valid batteries, the recoverable charge-error
 * flags, the external charge maximum, ForceUpsShow and the power-not-good text. Every constructor
 * builds or clones the array and runs Refresh too. LogInfo and LogInfoShort turn a snapshot into
 * log text, and HasLoggableChange decides whether a newer snapshot differs from this one enough to
 * log.
 */
using Database.Validators;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ToolControlHardware.Batteries;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.BatteryStatus
{
    public class BatteryControlStatus
    {
        #region Constants
        /// <summary>
        /// Base frequency that ClockSpeed multiplies by the low 12 bits of SystemClockRegister.
        /// </summary>
        private const uint CLK_FREQ_BASE = 32768;
        /// <summary>
        /// Set in the private constructor; decides the active UPS slot count, whether external
        /// batteries exist, and whether LogInfo prints anything past its header.
        /// </summary>
        public BatteryControlConfig Config;

        /// <summary>
        /// Width of each right-aligned table cell in LogInfo; a positive alignment pads on the
        /// left.
        /// </summary>
        const int COLUMN_SPACING = 12;
        /// <summary>
        /// Width of the right-aligned row-name column in the LogInfo table.
        /// </summary>
        const int column_1_size = 17;

        const string DATE_FORMAT = "MM/dd/yyyy";
        const string TIME_FORMAT = "HH:mm:ss";
        /// <summary>
        /// One decimal place for temperature cells, so 77.09 prints as 77.1.
        /// </summary>
        const string TEMP_FORMAT = "{0:0.0}";
        #endregion

        #region Data members
        /// <summary>
        /// Set from the BacklightPlugInDetected flag of a BatteryControlStatus record, or copied in
        /// by a constructor.
        /// </summary>
        public bool AC_Present { get; private set; }
        /// <summary>
        /// A PeripheralFirmwareVersion record replaces the whole int with its 16-bit value; LogInfo
        /// prints it as at least four hex digits.
        /// </summary>
        public int FirmwareVersion;
        /// <summary>
        /// Raw register value from a PeripheralExpectedClockSpeed record; ClockSpeed splits it into
        /// an exponent and a multiplier.
        /// </summary>
        public int SystemClockRegister;
        /// <summary>
        /// Always eight entries: indices 0-1 are UPS slots 1-2 and indices 2-7 are external slots
        /// 1-6, matching GetWcfBatteryIndex and the fixed indices used below.
        /// </summary>
        public BatteryDisplay[] BatteryStatuses { get; }
        /// <summary>
        /// Rebuilt by Refresh; holds only the entries for which WcfBatteryValidator reports no
        /// errors.
        /// </summary>
        public List<BatteryDisplay> ValidBatteryStatuses { get; private set; }
        /// <summary>
        /// UPS slot 1 entry; of the two UPS entries, ForceUpsShow and the power-not-good text look
        /// only at this one.
        /// </summary>
        public BatteryDisplay UPS_Battery => BatteryStatuses[0];

        /// <summary>
        /// Evaluated on each call, unlike the flags below that Refresh caches; true when any UPS
        /// entry can clear its charge error by discharging.
        /// </summary>
        public bool CanClearUpsChargeErrorByDischarging()
        {
            return BatteryStatuses.Any(bs => bs.UpsSlot && bs.CanClearChargeErrorByDischarging);
        }

        /// <summary>
        /// Cached by Refresh: true when any entry, UPS or external, can clear its charge error by
        /// discharging.
        /// </summary>
        public bool BatteryHasRecoverableChargeError { get; private set; }
        /// <summary>
        /// Cached by Refresh, counting external entries only.
        /// </summary>
        public bool ExternalBatteryHasRecoverableChargeError { get; private set; }
        /// <summary>
        /// Highest ChargePercentage among valid external entries, or 0 when none is valid; changes
        /// only when Refresh runs.
        /// </summary>
        public int ExternalBatteryMaxChargePercentage { get; private set; }
        /// <summary>
        /// Per-charger disable bits; each external slot pair shares one charger, queried as
        /// IsChargerDisabled(1) to (3). LogInfo prints the bits as six binary digits.
        /// </summary>
        public BatteryChargerDisabledFlags ChargerDisabled;
        /// <summary>
        /// Four raw power-not-good bits: index 0 serves both UPS entries, indices 1-3 serve
        /// external slot pairs 1-2, 3-4 and 5-6. Only a BatteryControlStatus record writes them.
        /// </summary>
        public bool[] PowerNotGood;
        public string PowerNotGoodText { get; private set; }
        /// <summary>
        /// Reads the filtered flag of UPS slot 1 and of external slots 1, 3 and 5, one entry per
        /// power-not-good group. Example: UPS and external slot 3 filtered gives "PNG ERR: UB"; no
        /// filtered flag gives an empty string.
        /// </summary>
        private void UpdatePowerNotGoodText()
        {
            string strUps = (BatteryStatuses[0].PowerNotGoodFiltered ? "U" : "")
                            + (BatteryStatuses[2].PowerNotGoodFiltered ? "A" : "")
                            + (BatteryStatuses[4].PowerNotGoodFiltered ? "B" : "")
                            + (BatteryStatuses[6].PowerNotGoodFiltered ? "C" : "");
            if (strUps.Length > 0)
            {
                PowerNotGoodText = "PNG ERR: " + strUps;
            }
            else
            {
                PowerNotGoodText = "";
            }
        }
        public bool HasUps { get; }
        /// <summary>
        /// The second-slot check runs first, so it takes precedence over HasUPS. The result limits
        /// how many UPS entries a PeripheralStatus record updates and LogInfo lists.
        /// </summary>
        public int NumActiveUpsSlots { get; }
        public bool HasExternalBatteries { get; }
        /// <summary>
        /// Set by Refresh when UPS slot 1 is disconnected by the user, has an error, or is in a
        /// power-fault state.
        /// </summary>
        public bool ForceUpsShow { get; private set; }

        /// <summary>
        /// Creates a new entry for every slot, with no charger-disable flags and all power-not-good
        /// bits clear.
        /// </summary>
        public BatteryControlStatus(BatteryControlConfig config) : this(config, null, 0, null)
        {
        }
        /// <summary>
        /// Entries come from each BatteryDisplay's Clone, and PowerNotGood is copied into a new
        /// array, so later records on either object never write into the other's flag array. The
        /// scalar fields are copied only after the chained constructor has already run Refresh.
        /// </summary>
        public BatteryControlStatus(BatteryControlStatus clone)
            : this(clone.Config, clone.BatteryStatuses.Select(batt => batt.Clone()).ToArray(), clone.ChargerDisabled, clone.PowerNotGood.ToArray())
        {
            AC_Present = clone.AC_Present;
            FirmwareVersion = clone.FirmwareVersion;
            SystemClockRegister = clone.SystemClockRegister;
        }
        /// <summary>
        /// Places each supplied battery by its UPS flag and slot number; any slot with no match
        /// gets a new entry. Refresh runs inside the chained constructor, before AC_Present and the
        /// register fields are assigned here.
        /// </summary>
        public BatteryControlStatus(IEnumerable<BatteryDisplay> batteries, bool pluggedInAc, BatteryControlConfig config, bool batteryEjectModeActive = false,
            BatteryChargerDisabledFlags chargerOffFlags = BatteryChargerDisabledFlags.None, bool[] powerNotGood = null)
            : this(config, InitializeBatteryStatuses(config, batteries), chargerOffFlags, powerNotGood)
        {
            AC_Present = pluggedInAc;
            FirmwareVersion = 0x12345678;
            SystemClockRegister = 0x5A5A5A5A;
            if (powerNotGood != null)
            {
                for (int idx = 0; idx < PowerNotGood.Length; idx++)
                {
                    PowerNotGood[idx] = powerNotGood[idx];
                }
            }
        }
        /// <summary>
        /// Shared by all constructors: derives the slot counts from config, keeps the given array
        /// or builds eight new entries, then runs Refresh so derived properties hold valid values
        /// from the start.
        /// </summary>
        private BatteryControlStatus(BatteryControlConfig config, BatteryDisplay[] batteries, BatteryChargerDisabledFlags chargerDisabled, bool[] powerNotGood)
        {
            Config = config;

            if (config.HasSecondUpsSlot())
                NumActiveUpsSlots = 2;
            else if (config.HasUPS())
                NumActiveUpsSlots = 1;
            else
                NumActiveUpsSlots = 0;

            HasUps = NumActiveUpsSlots > 0;
            HasExternalBatteries = config.HasExternalBatteries();

            // Only the config-only constructor passes null; the other constructors pass eight
            // entries.
            BatteryStatuses = batteries ?? InitializeBatteryStatuses(config);
            ChargerDisabled = chargerDisabled;
            // A null array becomes four false bits; a supplied array is kept as the same instance,
            // not copied.
            PowerNotGood = powerNotGood ?? new bool[4];
            Refresh();
        }

        /// <summary>
        /// Range(1,2) yields UPS slots 1 and 2 and Range(1,6) yields external slots 1 to 6, joined
        /// into eight entries. When several supplied batteries match one slot, the first wins;
        /// batteries whose slot numbers fall outside these ranges are dropped. With batteries null,
        /// every entry is new.
        /// </summary>
        private static BatteryDisplay[] InitializeBatteryStatuses(BatteryControlConfig config,
            IEnumerable<BatteryDisplay> batteries = null)
        {
            return Enumerable.Range(1, 2)
                .Select(slot => batteries?.FirstOrDefault(b => b.UpsSlot && b.Slot == slot) ?? new BatteryDisplay(slot, true, config))
                .Concat(Enumerable.Range(1, 6)
                    .Select(slot => batteries?.FirstOrDefault(b => !b.UpsSlot && b.Slot == slot) ?? new BatteryDisplay(slot, false, config)))
                .ToArray();
        }
        #endregion

        #region From WCF
        private void Refresh()
        {
            // An entry counts as valid only when the validator returns an empty error sequence.
            ValidBatteryStatuses = BatteryStatuses.Where(b => WcfBatteryValidator.Validate(b).Count() == 0).ToList();

            List<BatteryDisplay> recoverStates = BatteryStatuses.Where(b => b.CanClearChargeErrorByDischarging).ToList();
            BatteryHasRecoverableChargeError = recoverStates.Any();
            ExternalBatteryHasRecoverableChargeError = recoverStates.Any(b => !b.UpsSlot);
            // DefaultIfEmpty(0) stops Max from throwing when no external entry is valid.
            ExternalBatteryMaxChargePercentage = ValidBatteryStatuses.Where(b => !b.UpsSlot).Select(b => b.ChargePercentage).DefaultIfEmpty(0).Max();
            ForceUpsShow = BatteryStatuses[0].BatteryState == BatteryState.DisconnectedByUser ||
                    BatteryStatuses[0].HasError || BatteryStatuses[0].BatteryState.HasPowerFault();
            // The text is built from each entry's filtered flag, not from the raw PowerNotGood
            // array.
            UpdatePowerNotGoodText();
        }

        /// <summary>
        /// The status receiver filters out a lot of health codes, leaving batteries 1 and 2
        /// and HealthButtonStatus as filtered by BatteryControlStatusFilterFlags.
        /// An unexpected issue was the tester left key detect startup did not report
        /// BatteryControlStatusFilterFlags as set as we expected, so for now we are not trying
        /// to depend on that and just taking what we get.
        /// </summary>
        /// <param name="payload"></param>
        /// <returns>Return true when new information from battery peripheral status is available</returns>
        public bool ExtractFromHealthPayload(byte[] payload)
        {
            // Layout: byte 0 is the peripheral id, followed by repeated three-byte records, each a
            // health code and then a little-endian 16-bit value. The payload needs at least the id
            // byte.
            int i = 0;

            PeripheralIds peripheralId = (PeripheralIds) payload[i++];

            // The eight battery peripheral ids map to array indices; any other id, BatteryControl
            // included, gives -1, so per-battery codes in that payload are logged and skipped.
            int statusIndex = GetWcfBatteryIndex(peripheralId);

            BatteryDisplay batteryStatus = (statusIndex >= 0 && statusIndex < BatteryStatuses.Length) ? BatteryStatuses[statusIndex] : null;
            if (batteryStatus != null)
            {
                // Stamped once per payload, in UTC, before any record is decoded.
                batteryStatus.LastUpdatedTime = DateTime.UtcNow;
            }
            // Loops only while a full record (code plus two value bytes) remains; a trailing
            // partial record is handled by the check after the loop.
            while (i + 2 < payload.Length)
            {
                var code = (PeripheralHealthCodes) payload[i++];
                // Little-endian: the bytes 0x34 then 0x12 give 0x1234.
                ushort value = (ushort) ((payload[i++]) | payload[i++] << 8);

                switch (code)
                {
                    case PeripheralHealthCodes.ControlDisability:
                        break; // No decoding defined
                    case PeripheralHealthCodes.PeripheralFirmwareVersion:
                        FirmwareVersion = value;
                        break;
                    case PeripheralHealthCodes.PeripheralExpectedClockSpeed:
                        SystemClockRegister = value;
                        break;
                    case PeripheralHealthCodes.PeripheralStatus:
                    {
                        // For k = 0..5, bit k gives external slot k+1 and bit k+8 is that slot's
                        // user-disconnect bit. The value shifts right once per slot, so
                        // HealthValueLsbitsToBatteryState always reads bits 0 and 8.
                        for (int externalBattSlot = 0; externalBattSlot < 6; ++externalBattSlot)
                        {
                            BatteryStatuses[externalBattSlot + 2].BatteryState = HealthValueLsbitsToBatteryState(value);
                            value >>= 1;
                        }

                        // The UPS bits follow the six external bits: UPS slot 1 reads bits 6 and
                        // 14, UPS slot 2 reads bits 7 and 15. With no active UPS slot, the UPS
                        // entries keep their current state.
                        for (int upsBattSlot = 0; upsBattSlot < NumActiveUpsSlots; ++upsBattSlot)
                        {
                            BatteryStatuses[upsBattSlot].BatteryState = HealthValueLsbitsToBatteryState(value);
                            value >>= 1;
                        }

                        break;
                    }
                    case PeripheralHealthCodes.BatteryControlStatus:
                    {
                        // Casts the 16-bit value to the high flags; the wrapper is then passed by
                        // ref to each UpdateBatteryStatus call.
                        var flagsStruct = new BatteryControlStatusFlagsLocal
                        {
                            flags = (BatteryControlStatusFlags.BatteryControlStatusHighFlags) value
                        };
                        AC_Present = flagsStruct.flags.HasFlag(BatteryControlStatusFlags.BatteryControlStatusHighFlags.BacklightPlugInDetected);
                        ChargerDisabled = flagsStruct.flags.ToBatteryChargerDisabledFlags();
                        // PowerNotGood is filled before the UpdateBatteryStatus calls below, which
                        // read these bits.
                        PowerNotGood[0] = flagsStruct.flags.HasFlag(BatteryControlStatusFlags.BatteryControlStatusHighFlags.Batt1PowerNotGood);
                        PowerNotGood[1] = flagsStruct.flags.HasFlag(BatteryControlStatusFlags.BatteryControlStatusHighFlags.Batt2PowerNotGood);
                        PowerNotGood[2] = flagsStruct.flags.HasFlag(BatteryControlStatusFlags.BatteryControlStatusHighFlags.Batt3PowerNotGood);
                        PowerNotGood[3] = flagsStruct.flags.HasFlag(BatteryControlStatusFlags.BatteryControlStatusHighFlags.Batt4PowerNotGood);

                        // Both UPS entries use PowerNotGood[0], and charger n with bit n serves
                        // external slots 2n-1 and 2n. These calls can overwrite states set by a
                        // PeripheralStatus record, so an entry's final state depends on which of
                        // the two records is processed later.
                        UpdateBatteryStatus(BatteryStatuses[0], BatteryControlStatusFlags.BatteryControlStatusHighFlags.HealthButtonStatus, false, PowerNotGood[0], ref flagsStruct);
                        UpdateBatteryStatus(BatteryStatuses[1], BatteryControlStatusFlags.BatteryControlStatusHighFlags.KISHealthButtonStatus, false, PowerNotGood[0], ref flagsStruct);
                        UpdateBatteryStatus(BatteryStatuses[2], BatteryControlStatusFlags.BatteryControlStatusHighFlags.SlotOneBatteryPresent, ChargerDisabled.IsChargerDisabled(1), PowerNotGood[1], ref flagsStruct);
                        UpdateBatteryStatus(BatteryStatuses[3], BatteryControlStatusFlags.BatteryControlStatusHighFlags.SlotTwoBatteryPresent, ChargerDisabled.IsChargerDisabled(1), PowerNotGood[1], ref flagsStruct);
                        UpdateBatteryStatus(BatteryStatuses[4], BatteryControlStatusFlags.BatteryControlStatusHighFlags.SlotThreeBatteryPresent, ChargerDisabled.IsChargerDisabled(2), PowerNotGood[2], ref flagsStruct);
                        UpdateBatteryStatus(BatteryStatuses[5], BatteryControlStatusFlags.BatteryControlStatusHighFlags.SlotFourBatteryPresent, ChargerDisabled.IsChargerDisabled(2), PowerNotGood[2], ref flagsStruct);
                        UpdateBatteryStatus(BatteryStatuses[6], BatteryControlStatusFlags.BatteryControlStatusHighFlags.SlotFiveBatteryPresent, ChargerDisabled.IsChargerDisabled(3), PowerNotGood[3], ref flagsStruct);
                        UpdateBatteryStatus(BatteryStatuses[7], BatteryControlStatusFlags.BatteryControlStatusHighFlags.SlotSixBatteryPresent, ChargerDisabled.IsChargerDisabled(3), PowerNotGood[3], ref flagsStruct);

                        break;
                    }
                    case PeripheralHealthCodes.BatteryTemperature:
                    {
                        // Per-battery codes need a battery id in byte 0; otherwise they are logged
                        // and skipped.
                        if (batteryStatus == null)
                        {
                            LogUnexpectedHealthCode(code, value);
                            break;
                        }
                        // The value is tenths of a kelvin: 2982 gives 298.2 K, then 25.05 °C, then
                        // 77.09 °F.
                        double kelvin = (value) / 10.0;
                        batteryStatus.TemperatureDegF = (kelvin - 273.15) * 9 / 5.0 + 32.0;
                        break;
                    }
                    case PeripheralHealthCodes.BatteryChargeError:
                    {
                        if (batteryStatus == null)
                        {
                            LogUnexpectedHealthCode(code, value);
                            break;
                        }
                        batteryStatus.ChargeLevel = value;
                        break;
                    }
                    case PeripheralHealthCodes.BatteryChargeLevel:
                    {
                        if (batteryStatus == null)
                        {
                            LogUnexpectedHealthCode(code, value);
                            break;
                        }
                        batteryStatus.ChargeCapacity = value;
                        break;
                    }
                    case PeripheralHealthCodes.BatteryDate:
                    {
                        if (batteryStatus == null)
                        {
                            LogUnexpectedHealthCode(code, value);
                            break;
                        }
                        // Packed date: bits 0-4 hold the day, bits 5-8 the month, bits 9-15 the
                        // years after 1980. Example: 20687 gives day 15, month 6, year 2020.
                        int day = value % 32;
                        int month = (value >> 5) % 16;
                        int year = (value >> 9) + 1980;
                        DateTime? manufacturingDate;
                        try
                        {
                            // A day or month of 0, a month above 12, or a day past the end of the
                            // month throws, and the fixed fallback date below is used instead.
                            manufacturingDate = new DateTime(year, month, day);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            // PSN 7604 Noted out of range exception under test
                            // 7/1/2022 12:15:52 PM. [Warning] Log: Invalid battery date recorded 65535 year 2115 month 15 day 31
                            manufacturingDate = new DateTime(1999, 12, 31);
                            Common.Log.Write(Common.Log.Type.Warning, $"Invalid battery date recorded {value} year {year} month {month} day {day}");
                        }
                        batteryStatus.UpdateManufacturingDate(manufacturingDate.Value);
                        break;
                    }
                    case PeripheralHealthCodes.BatteryRunningNumber:
                    {
                        if (batteryStatus == null)
                        {
                            LogUnexpectedHealthCode(code, value);
                            break;
                        }
                        // The serial is the stored manufacturing date as yyyyMMdd, then a literal
                        // "xx", then the value zero-padded to five digits: 2020-06-15 and 42 give
                        // 20200615xx00042. It reads whatever date is stored at that moment, so a
                        // BatteryDate record must come earlier to be reflected.
                        batteryStatus.UpdateSerialNumber(string.Format("{0:yyyyMMdd}xx{1:D5}", batteryStatus.ManufacturingDate, value));
                        break;
                    }
                    case PeripheralHealthCodes.BatteryDefects:
                    {
                        if (batteryStatus == null)
                        {
                            LogUnexpectedHealthCode(code, value);
                            break;
                        }
                        // The value goes to the entry as its safety register; LogInfo and
                        // LogInfoShort print that register in hex.
                        batteryStatus.UpdateSafetyStatus(value);
                        break;
                    }
                    case PeripheralHealthCodes.BatteryUnknown1:
                    {
                        if (batteryStatus == null)
                        {
                            LogUnexpectedHealthCode(code, value);
                            break;
                        }
                        // The value goes to the entry as its charging register, printed in hex by
                        // the logging methods.
                        batteryStatus.UpdateChargingStatus(value);
                        break;
                    }
                    case PeripheralHealthCodes.BatteryUnknownVoltage:
                    {
                        if (batteryStatus == null)
                        {
                            LogUnexpectedHealthCode(code, value);
                            break;
                        }
                        // LogInfo labels this value in mV.
                        batteryStatus.Voltage = value;
                        break;
                    }
                    case PeripheralHealthCodes.BatteryUnknownCurrent:
                    {
                        if (batteryStatus == null)
                        {
                            LogUnexpectedHealthCode(code, value);
                            break;
                        }
                        // Convert from unsigned short to Int32 for sign extension
                        int cur = value > Int16.MaxValue ? value - 65536 : value;
                        // Sign extension: 65535 becomes -1, 32768 becomes -32768, and values up to
                        // 32767 are unchanged.
                        batteryStatus.Current = cur;
                        break;
                    }
                }
            }
            // Any bytes left after the last full record (one or two of them) are logged in hex.
            if (i != payload.Length)
            {
                Common.Log.Write(Common.Log.Type.Warning,
                    $"Unexpected end of payload, index was {i} payload length was {payload.Length} remainder was {string.Join("-", payload.Skip(i).Select(p => p.ToString("X2")))}");
            }

            // Only a BatteryControl payload triggers Refresh and returns true. Per-battery
            // payloads update their own entry, but the derived properties stay unchanged until the
            // next BatteryControl payload.
            if (peripheralId == PeripheralIds.BatteryControl)
            {
                Refresh();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Indices match the layout built by InitializeBatteryStatuses; the caller treats -1 as "no
        /// battery entry".
        /// </summary>
        internal static int GetWcfBatteryIndex(PeripheralIds id)
        {
            switch (id)
            {
                case PeripheralIds.UpsBattery1:
                    return 0;
                case PeripheralIds.UpsBattery2:
                    return 1;
                case PeripheralIds.ExternalSlot1:
                    return 2;
                case PeripheralIds.ExternalSlot2:
                    return 3;
                case PeripheralIds.ExternalSlot3:
                    return 4;
                case PeripheralIds.ExternalSlot4:
                    return 5;
                case PeripheralIds.ExternalSlot5:
                    return 6;
                case PeripheralIds.ExternalSlot6:
                    return 7;
                default:
                    return -1;
            }
        }

        private void LogUnexpectedHealthCode(PeripheralHealthCodes code, ushort value)
        {
            // Used when a per-battery code arrives in a payload whose id maps to no entry.
            Common.Log.Write(Common.Log.Type.Warning, $"Unexpected health code {code} value {value}");
        }

        /// <summary>
        /// Bit 0 is checked first: when it is clear the result is DisconnectedBatteryPresent
        /// whatever bit 8 holds. Only when bit 0 is set does bit 8 choose DisconnectedByUser over
        /// ConnectedNotCharging.
        /// </summary>
        private BatteryState HealthValueLsbitsToBatteryState(ushort healthValue)
        {
            // The slot empty bit and the battery present bit have opposite polarity, don't cross them up
            if ((healthValue & 1) == 0)
            {
                return BatteryState.DisconnectedBatteryPresent;
            }
            if ((healthValue & 0x100) != 0)
            {
                return BatteryState.DisconnectedByUser;
            }
            return BatteryState.ConnectedNotCharging;
        }


        /// <summary>
        /// One line per listed entry: slot, state abbreviation, level/capacity, serial, and the
        /// optional hex registers. UPS entries appear only when HasUps, and then both of them;
        /// external entries only when HasExternalBatteries. The leading "UPS" has no line break
        /// after it, so it joins the first line.
        /// </summary>
        public string LogInfoShort()
        {
            StringBuilder batteryInfo = new StringBuilder(HasUps ? "UPS" : "");
            foreach (var battery in BatteryStatuses)
            {
                if ((battery.UpsSlot && HasUps) || (!battery.UpsSlot && HasExternalBatteries))
                {
                    var pngSafetyStr = MakeBatterySafetyStr(battery.SafetyStatus);
                    var pngChargingStr = MakeBattChargingStr(battery.ChargingStatus);
                    batteryInfo.AppendLine(
                        $"{battery.Slot}:, {BatteryStateAbbrev(battery.BatteryState)}, {battery.ChargeLevel}/{battery.ChargeCapacity}, {battery.SerialNumber}, {pngSafetyStr}{pngChargingStr}");
                }
            }
            return batteryInfo.ToString();
        }

        /// <summary>
        /// A null register gives an empty string; 26 gives "S:1A,".
        /// </summary>
        private static string MakeBatterySafetyStr(int? batterySafetyRegister)
        {
            if (!batterySafetyRegister.HasValue)
            {
                return string.Empty;
            }
            return $"S:{batterySafetyRegister:X},";
        }

        /// <summary>
        /// Same form as the safety string with a "C:" prefix: 26 gives "C:1A,", and null gives an
        /// empty string.
        /// </summary>
        private static string MakeBattChargingStr(int? batteryChargingRegister)
        {
            if (!batteryChargingRegister.HasValue)
            {
                return string.Empty;
            }
            return $"C:{batteryChargingRegister:X},";
        }

        /// <summary>
        /// Any state not listed throws NotImplementedException, so LogInfoShort throws on a new
        /// BatteryState value until it is added here.
        /// </summary>
        public static string BatteryStateAbbrev(BatteryState state)
        {
            switch (state)
            {
                case BatteryState.ConnectedNotCharging:
                    return "Con";
                case BatteryState.ConnectedCharging:
                    return "Chg";
                case BatteryState.DisconnectedBatteryPresent:
                    return "Dcn";
                case BatteryState.DisconnectedByUser:
                    return "Dcg";
                case BatteryState.NotPresent:
                    return "Idl";
                case BatteryState.PowerFault:
                    return "PwF";
                case BatteryState.PowerFaultDisconnected:
                    return "PfD";
                default:
                    throw new NotImplementedException(state.ToString());
            }
        }

        /// <summary>
        /// With config None only the header line is written. UPS-only configs get one detail line
        /// per active UPS slot; other configs get a table with one row per property and one column
        /// per entry.
        /// </summary>
        public string LogInfo(string eventDescription = null)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine($"Battery Configuration: {Config} {eventDescription}");
            if (Config != BatteryControlConfig.None)
            {
                text.AppendLine("Firmware Version: " + $"{FirmwareVersion:X4}");
                text.AppendLine("ClockSpeed: " + ClockSpeed());
                text.AppendLine($"{nameof(AC_Present)}: {AC_Present}");
                // Base 2, left-padded to six digits: the value 5 prints as 000101.
                string chargerDisabled = Convert.ToString((int) ChargerDisabled, 2).PadLeft(6, '0');
                text.AppendLine("ChargerDisabled: " + chargerDisabled);

                // Packs the four flags into one number with index n as bit n:
                // [true,false,true,false] prints 5.
                text.AppendLine($"{nameof(PowerNotGood)}: {PowerNotGood.Select((cd, idx) => cd ? 1 << idx : 0).Sum()}");
                if (NumActiveUpsSlots > 0 && !HasExternalBatteries)
                {
                    for (int idx = 0; idx < NumActiveUpsSlots; idx++)
                    {
                        BatteryDisplay battery = BatteryStatuses[idx];
                        text.Append($"\nBattery UPS{idx + 1}: State={battery.BatteryState}");

                        // Details are printed only when IsBatteryPresent holds for the entry's
                        // state.
                        if (battery.BatteryState.IsBatteryPresent())
                        {
                            text.Append($", {nameof(BatteryDisplay.ChargeLevel)}/{nameof(BatteryDisplay.ChargeCapacity)}={battery.ChargeLevel}/{battery.ChargeCapacity}");
                            text.Append(", ManufacturingDate=" + battery.ManufacturingDate.ToString(DATE_FORMAT, CultureInfo.InvariantCulture));
                            text.Append(", SerialNumber=" + battery.SerialNumber);
                            text.Append($", {nameof(BatteryDisplay.TemperatureDegF)}={battery.TemperatureDegF:0.0}");
                            text.Append(", LastUpdatedTime=" + battery.LastUpdatedTime.ToString(TIME_FORMAT, CultureInfo.InvariantCulture));
                            text.Append($", {nameof(BatteryDisplay.SafetyStatus)}=" + battery.SafetyStatus?.ToString("X"));
                            text.Append($", {nameof(BatteryDisplay.ChargingStatus)}=" + battery.ChargingStatus?.ToString("X"));
                            text.Append($", {nameof(BatteryDisplay.Voltage)}={battery.Voltage} mV");
                            text.Append($", {nameof(BatteryDisplay.Current)}={battery.Current} mA");
                            text.Append($", Watts = {battery.Power:0.0} mW");
                        }
                    }
                }
                else
                {
                    AppendFirstColumnStringFormat(text, "Battery");

                    // The header cells list the active UPS slots and then external slots 1-6; the
                    // data rows list the entries whose ShowInUserDisplay is set.
                    for (int slot = 0; slot < NumActiveUpsSlots; ++slot)
                    {
                        text.Append($"{$"UPS {slot + 1}",COLUMN_SPACING}\t");
                    }

                    for (int slot = 1; slot <= 6; ++slot)
                    {
                        text.Append($"{slot,COLUMN_SPACING}\t");
                    }

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.BatteryState));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x => $"{x.BatteryState,COLUMN_SPACING}\t")));

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.ChargeCapacity));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x => StatusToStringIfConnected(x.BatteryState, x.ChargeCapacity.ToString()))));

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.ChargeLevel));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x => StatusToStringIfConnected(x.BatteryState, x.ChargeLevel.ToString()))));

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.ManufacturingDate));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x => StatusToStringIfConnected(x.BatteryState, x.ManufacturingDate.ToString(DATE_FORMAT)))));

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.SerialNumber));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x => StatusToStringIfConnected(x.BatteryState, x.SerialNumber))));

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.TemperatureDegF));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x =>
                            StatusToStringIfConnected(x.BatteryState, string.Format(TEMP_FORMAT, x.TemperatureDegF)))));

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.SafetyStatus));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x => StatusToStringIfConnected(x.BatteryState, x.SafetyStatus?.ToString("X")))));

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.ChargingStatus));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x => StatusToStringIfConnected(x.BatteryState, x.ChargingStatus?.ToString("X")))));

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.Voltage));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x => StatusToStringIfConnected(x.BatteryState, x.Voltage.ToString()))));

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.Current));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x => StatusToStringIfConnected(x.BatteryState, x.Current.ToString()))));

                    AppendFirstColumnStringFormat(text, nameof(BatteryDisplay.Power));
                    text.Append(string.Join("",
                        BatteryStatuses.Where(bs=>bs.ShowInUserDisplay).Select(x => StatusToStringIfConnected(x.BatteryState, x.Power.ToString()))));
                }
            }
            return text.ToString();
        }

        private void AppendFirstColumnStringFormat(StringBuilder sb, string rowName)
        {
            // Each row starts on a new line with its name right-aligned in column_1_size
            // characters and then a tab.
            sb.Append($"\n{rowName,column_1_size}\t");
        }

        /// <summary>
        /// Absent batteries get an empty cell padded to COLUMN_SPACING, so the cells after them
        /// keep their positions; a null statusString also gives an empty cell.
        /// </summary>
        private string StatusToStringIfConnected(BatteryState state, string statusString)
        {
            return $"{(state.IsBatteryPresent() ? statusString : string.Empty), COLUMN_SPACING}\t";
        }
        #endregion

        #region CLOCK_FREQ

        /// <summary>
        /// Integer division by 4096 gives the exponent of a power-of-two multiplier, and the
        /// remainder (low 12 bits) multiplies the base frequency. Example 4127: exponent 1 so the
        /// multiplier is 2, flln is 31, DCOCLKDIV is 1015808 and DCOCLK is 2031616.
        /// </summary>
        private string ClockSpeed()
        {
            int flln_range = (int) Math.Pow(2, 12);
            double dcoMultiplier = Math.Pow(2, SystemClockRegister / flln_range);
            int flln = SystemClockRegister % flln_range;
            long dcoClkDiv = CLK_FREQ_BASE * flln;
            long dcoClk = (long) dcoMultiplier * dcoClkDiv;
            return $"DCOCLK = {dcoClk} Hz, DCOCLKDIV = {dcoClkDiv}, UCSCTL2 = {SystemClockRegister}";
        }
        #endregion

        /// <summary>
        /// Maximum UsableChargeLevel over the external entries, valid or not, computed on every
        /// read; 0 if there are none.
        /// </summary>
        public int ExternalBatteryChargeMax =>
            BatteryStatuses.Where(s => !s.UpsSlot).Select(b => b.UsableChargeLevel).DefaultIfEmpty(0).Max();

        /// <summary>
        /// True when AC presence or the charger flags differ, or when any entry's state or its
        /// charge, safety or data error flag differs. Charge levels, temperatures and
        /// power-not-good bits are not compared. The loop indexes otherStatus with this object's
        /// array length, so both arrays must be the same size.
        /// </summary>
        public bool HasLoggableChange(BatteryControlStatus otherStatus)
        {
            if (otherStatus.AC_Present != AC_Present)
            {
                return true;
            }

            for (int idx = 0; idx < BatteryStatuses.Length; idx++)
            {
                if (otherStatus.BatteryStatuses[idx].BatteryState != BatteryStatuses[idx].BatteryState ||
                    otherStatus.BatteryStatuses[idx].HasChargeError != BatteryStatuses[idx].HasChargeError ||
                    otherStatus.BatteryStatuses[idx].HasSafetyError != BatteryStatuses[idx].HasSafetyError ||
                    otherStatus.BatteryStatuses[idx].HasDataError != BatteryStatuses[idx].HasDataError)
                {
                    return true;
                }
            }

            if (otherStatus.ChargerDisabled != ChargerDisabled)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Order of checks: if UpdatePowerNotGoodState returns true, the state is left alone;
        /// otherwise a set flag means ConnectedCharging; otherwise a disabled charger turns a
        /// present battery into NotPresent. If none applies, the state set elsewhere, such as by a
        /// PeripheralStatus record, stays.
        /// </summary>
        private static void UpdateBatteryStatus(BatteryDisplay battery, BatteryControlStatusFlags.BatteryControlStatusHighFlags flag, bool chargerDisabled, bool powerNotGood,
            ref BatteryControlStatusFlagsLocal flagsStruct)
        {
            if (battery.UpdatePowerNotGoodState(powerNotGood))
            {
                // No further operation
            }
            else if (flagsStruct.flags.HasFlag(flag))
            {
                battery.BatteryState = BatteryState.ConnectedCharging;
            }
            else if (chargerDisabled && battery.BatteryState.IsBatteryPresent()) // Avoid overriding BatteryState.PowerFaultDisconnected
            {
                battery.BatteryState = BatteryState.NotPresent;
            }
        }

        /// <summary>
        /// Holds the decoded high flags of one BatteryControlStatus record while they are passed by
        /// ref to UpdateBatteryStatus.
        /// </summary>
        private struct BatteryControlStatusFlagsLocal
        {
            public BatteryControlStatusFlags.BatteryControlStatusHighFlags flags;
        }
    }
}
