using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolControlSystem
{
    //**************************************
    // This static class uses a defined set
    // of rules to determine whether a
    // serial number is valid. For valid
    // serial numbers, it can also be used
    // to retrieve more information (such as
    // the type of toolbox, etc)
    //
    // This is used both in writing and reading
    // from the database. When reading from
    // the database we are no longer restricted
    // but instead decide what to do with different
    // types of serial number based on this information
    // 
    // SERIAL NUMBER STRUCTURE
    // Z + Model Number, 2 chars + month code + year code + product number, 3 digits
    //**************************************
    public static class SerialNumberValidator
    {
        //************************
        // CONSTANTS FOR REUSE
        //************************
        public const int SERIAL_NUM_VALID_LENGTH = 8;

        //****************************
        // PUBLIC VALIDATION METHODS
        //****************************
        public static bool IsValidSerialNumberFragment(string fragment, out string cleanFragment)
        {
            cleanFragment = null;
            char fc = '\0';
            string mn = null;
            string mc = null;
            string yc = null;

            string pn = string.Empty;

            // A fragment may be any prefix of a full serial number. Each char is checked only
            // against the rule for its position, and an empty fragment passes with an empty clean
            // result. A null fragment throws here.
            for (int i = 0; i < fragment.Length; i++)
            {
                char chars;
                switch (i)
                {
                    case 0:
                        if (!IsValidFirstChar(fragment[0], out fc))
                            return false;
                        break;
                    case 1:
                        // Rejects early on the first model char alone, so a fragment of just "Z"
                        // plus one char can still be validated before the second model char is
                        // typed.
                        if (!IsValidFirstModelChar(fragment[i]))
                            return false;
                        break;
                    case 2:
                        // At index 2 the two-char model is checked as a whole via Substring(1, 2).
                        // This only works because the loop has already reached index 2, so the
                        // fragment is at least 3 chars long.
                        if (!IsValidModelString(ExtractModelNumber(fragment), out mn))
                            return false;
                        break;
                    case 3:
                        if (!IsValidMonthCodeChar(fragment[i], out mc))
                            return false;
                        break;
                    case 4:
                        if (!IsValidYearCodeChar(fragment[i], out yc))
                            return false;
                        break;
                    case 5:
                    case 6:
                    case 7:
                        if (!IsValidProdChar(fragment[i], out chars))
                            return false;
                        pn += chars;
                        break;
                    default:
                        // Anything past the eighth char makes even a fragment invalid.
                        return false;
                }
            }

            // The clean form is rebuilt from the matched table values rather than copied from the
            // input. Parts not yet reached stay null and interpolate as empty, e.g. "Z3" cleans to
            // "Z".
            cleanFragment = $"{fc}{mn}{mc}{yc}{pn}";

            return true;
        }

        //This method simply returns true or false
        //as to whether the serial number is valid
        public static bool IsValidSerialNumberFragment(string fragment)
        {
            // The cleaned output is discarded, so this only reports whether the fragment passes.
            return IsValidSerialNumberFragment(fragment, out var temp);
        }

        //An overload that outputs the valid serial number (or cleaned up serial number in case we want
        //to ignore case)
        public static bool IsValidSerialNumber(string serialNumber, out string validSerialNumber)
        {
            // Null and any length other than 8 fail before the per-character checks, so the
            // fragment rules run only on full-length input.
            validSerialNumber = null;
            //Rules:
            //1) Valid serial numbers should be 8 characters long
            if (serialNumber == null || serialNumber.Length != SERIAL_NUM_VALID_LENGTH)
                return false;

            return IsValidSerialNumberFragment(serialNumber, out validSerialNumber);
        }

        //Same as above, but we don't actually write the result
        //to an output parameter, supplying temporary dummy insted
        public static bool IsValidSerialNumber(string serialNumber)
        {
            // Because of the length check, this rejects null and partial input, unlike the
            // fragment overload.
            return IsValidSerialNumber(serialNumber, out var temp);
        }

        //***************************
        // PRIVATE VALIDATION METHODS
        //***************************
        private static bool IsValidFirstChar(char letter, out char cleanFirstChar)
        {
            // Only an uppercase 'Z' is accepted, so a lowercase first char is rejected rather than
            // normalised.
            cleanFirstChar = 'Z'; //always uppercase because a lowercase Z would be taken to mean a different model number
            return letter.Equals(cleanFirstChar);
        }

        /// <summary>
        /// Also lets later model keys such as "9A" or "EA" pass at this position, since only the
        /// first char of each key is compared.
        /// </summary>
        private static bool IsValidFirstModelChar(char modelChar)
        {
            return ValidModelNumbers.Keys.Any(mn => mn[0] == modelChar);
        }

        //This method checks whether 2 characters form a valid model number string
        private static bool IsValidModelString(string model, out string cleanModelNumber)
        {
            // Keys are compared exactly, so lowercase letters in models such as "9A" or "EA" are
            // rejected.
            cleanModelNumber = ValidModelNumbers.Keys.FirstOrDefault(key => key == model);
            return cleanModelNumber != null;
        }

        //This method checks the month code chars which is in the third position
        private static bool IsValidMonthCodeChar(char dc, out string cleanMonthCode)
        {
            // Month codes skip "I", so the 12 months map to A to H and J to M. The index in the
            // array is month minus 1.
            cleanMonthCode = MonthCodes.FirstOrDefault(m => m == dc.ToString());
            return cleanMonthCode != null;
        }

        //This method checks the year code chars which is in the 4th position
        private static bool IsValidYearCodeChar(char dc, out string cleanYearCode)
        {
            // Matches against the code letters, not the years. Any of the 24 letters is accepted,
            // and "I" and "O" never appear.
            cleanYearCode = YearCodes.Values.FirstOrDefault(y => y == dc.ToString());
            return cleanYearCode != null;
        }

        //This method checks the product chars which is in the 5th->7th positions
        private static bool IsValidProdChar(char pc, out char cleanProductChar)
        {
            // The candidates are the chars '0' to '9'. A non-digit finds no match and yields
            // default(char), which the next line treats as invalid. No digit char equals '\0', so
            // a real digit is never rejected.
            cleanProductChar = Enumerable.Range(0, 10).Select(n => n.ToString()[0]).FirstOrDefault(n => n == pc);
            return cleanProductChar != default(char);
        }

        //*************************
        // PUBLIC HELPER METHODS
        //*************************
        //These are methods used both for writing and reading serial nunbers (for which a prefix separate is separated from the rest of the SN.

        private static string ExtractDateCode(string validSerialNumber)
        {
            //The date code is the month code followed by the year code
            //(the 4th and 5th chars)
            return validSerialNumber.Substring(3, 2);
        }

        /// <summary>
        /// Called by the fragment check as soon as the fragment is at least 3 chars long, not only
        /// with a full serial number.
        /// </summary>
        private static string ExtractModelNumber(string validSerialNumber)
        {
            //Assumes a valid num is passed! The valid num won't be returned but looked up from the model number
            //used here to identify the device
            return validSerialNumber.Substring(1, 2);
        }

        /// <summary>
        /// Expects a full 8-char serial whose last three chars are digits, e.g. "Z31FP042" gives
        /// 42. A shorter string makes Substring throw.
        /// </summary>
        public static int ExtractProductNumber(string validSerialNumber)
        {
            //Assumes a valid num is passed! The product number is the last 3 digits
            return int.Parse(validSerialNumber.Substring(5, 3));
        }

        //Method that returns a dynamic type in case special
        //serial numbers apply for certain products, in which
        //case a new DeviceInfo-based object will be created
        //for that serial number range and returned
        public static DeviceInfo GetDeviceInfoFromSerialNumber(string serialNumber)
        {
            // Validation runs first, so the Substring calls in the helpers below always see 8
            // chars with a known model.
            if (IsValidSerialNumber(serialNumber))
            {
                DeviceInfo di = CheckForSpecialCaseSerialNumbers(serialNumber);

                if (di == null)
                    return ValidModelNumbers[ExtractModelNumber(serialNumber)];
                else
                    return di;
            }
            else
            {
                // A null, wrong-length or malformed serial throws instead of returning null.
                throw new ArgumentException("Invalid serial number");
            }
        }

        /// <summary>
        /// Keys must be exactly two chars, because the model is read as Substring(1, 2).
        /// IsValidFirstModelChar also depends on every key's first char to accept partial input.
        /// </summary>
        private static readonly Dictionary<string, DeviceInfo> ValidModelNumbers = new Dictionary<string, DeviceInfo>()
        {
            //For each model XY
            //according to the Serial number printing specs we created
            //Gen 1 Models 01-02 (old flash cards)
            { "01", new DeviceInfo("L5Ax36xxx", GUIStrings.Model_01, LocationTypes.OpticalToolBox, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.Gen1, 4) },
            { "02", new DeviceInfo("L5Ax54xxx", GUIStrings.Model_02, LocationTypes.OpticalToolBox, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.Gen1, 6) },

            //Gen 2 Models 11-12 (new flash cards)
            { "11", new DeviceInfo("L5ARC36xxx", GUIStrings.Model_11, LocationTypes.OpticalToolBox, BatteryControlConfig.ExternalBatteriesOnly, DeviceInfo.HardwareVersionTypes.Gen2, 4) },
            { "12", new DeviceInfo("L5ARC54xxx", GUIStrings.Model_12, LocationTypes.OpticalToolBox, BatteryControlConfig.ExternalBatteriesOnly, DeviceInfo.HardwareVersionTypes.Gen2, 6) },

            //Gen 2 Models 21-22 (Recall flash cards)
            { "21", new DeviceInfo("L5Ax36xxx", GUIStrings.Model_21, LocationTypes.OpticalToolBox, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.Gen2, 4) },
            { "22", new DeviceInfo("L5Ax54xxx", GUIStrings.Model_22, LocationTypes.OpticalToolBox, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.Gen2, 6) },

            //******************************
            //IFCS ELECTRONICS 3.0 CODES
            //******************************
            //Gen 3 Toolboxes with external batteries and UPS
            { "31", new DeviceInfo("L5ARC36xxx", GUIStrings.Model_31, LocationTypes.OpticalToolBox, BatteryControlConfig.ExternalBatteriesAndUPS, DeviceInfo.HardwareVersionTypes.Gen3, 4) },
            { "32", new DeviceInfo("L5ARC54xxx", GUIStrings.Model_32, LocationTypes.OpticalToolBox, BatteryControlConfig.ExternalBatteriesAndUPS, DeviceInfo.HardwareVersionTypes.Gen3, 6) },

            //Gen 3.0 Toolboxes with UPS
            { "41", new DeviceInfo("L5Ax36xxx", GUIStrings.Model_41, LocationTypes.OpticalToolBox, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen3, 4) },
            { "42", new DeviceInfo("L5Ax54xxx", GUIStrings.Model_42, LocationTypes.OpticalToolBox, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen3, 6) },

            //Gen 3.0 RFID Cabinet (RF Cab)
            { "43", new DeviceInfo("L5331Jxxxxx", GUIStrings.Model_43, LocationTypes.RfidCabinet, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen3, 0) },
            { "44", new DeviceInfo("L5331Jxxxxx", GUIStrings.Model_44, LocationTypes.RfidCabinet, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen3, 0) },

            //Hybrid Gen 1 / Gen 2 Models 05-06
            { "05", new DeviceInfo("L5Ax36xxx", GUIStrings.Model_05, LocationTypes.OpticalToolBox, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.Hybrid_Gen1_Gen2, 4) },
            { "06", new DeviceInfo("L5Ax54xxx", GUIStrings.Model_06, LocationTypes.OpticalToolBox, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.Hybrid_Gen1_Gen2, 6) },

            //*********************
            //IFCS ELECTRONICS 3b
            //*********************
            //Gen 3b Toolboxes with external batteries and UPS
            { "51", new DeviceInfo("L5ARC36xxx", GUIStrings.Model_51, LocationTypes.OpticalToolBox, BatteryControlConfig.ExternalBatteriesAndUPS, DeviceInfo.HardwareVersionTypes.Gen3b, 4) },
            { "52", new DeviceInfo("L5ARC54xxx", GUIStrings.Model_52, LocationTypes.OpticalToolBox, BatteryControlConfig.ExternalBatteriesAndUPS, DeviceInfo.HardwareVersionTypes.Gen3b, 6) },

            //Gen 3b Toolboxes with UPS
            { "61", new DeviceInfo("L5Ax36xxx", GUIStrings.Model_61, LocationTypes.OpticalToolBox, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen3b, 4) },
            { "62", new DeviceInfo("L5Ax54xxx", GUIStrings.Model_62, LocationTypes.OpticalToolBox, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen3b, 6) },

            //Gen 3b RFID Cabinet (RF Cab)
            { "63", new DeviceInfo("L5331Jxxxxx", GUIStrings.Model_63, LocationTypes.RfidCabinet, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen3b, 0) },
            { "64", new DeviceInfo("L5331Jxxxxx", GUIStrings.Model_64, LocationTypes.RfidCabinet, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen3b, 0) },

            //***********************
            //IFCS ELECTRONICS GEN4
            //***********************
            //Gen 4 Toolboxes with external batteries and UPS
            { "71", new DeviceInfo("L5ARC36xxx", GUIStrings.Model_71, LocationTypes.OpticalToolBox, BatteryControlConfig.ExternalBatteriesAndUPS, DeviceInfo.HardwareVersionTypes.Gen4, 4) },
            { "72", new DeviceInfo("L5ARC54xxx", GUIStrings.Model_72, LocationTypes.OpticalToolBox, BatteryControlConfig.ExternalBatteriesAndUPS, DeviceInfo.HardwareVersionTypes.Gen4, 6) },

            //Gen 4.0 Toolboxes with UPS
            { "81", new DeviceInfo("L5Ax36xxx", GUIStrings.Model_81, LocationTypes.OpticalToolBox, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen4, 4) },
            { "82", new DeviceInfo("L5Ax54xxx", GUIStrings.Model_82, LocationTypes.OpticalToolBox, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen4, 6) },

            //Gen 4.0 RFID Cabinet (RF Cab)
            { "83", new DeviceInfo("L5331Jxxxxx", GUIStrings.Model_83, LocationTypes.RfidCabinet, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen4, 0) },
            { "84", new DeviceInfo("L5331Jxxxxx", GUIStrings.Model_84, LocationTypes.RfidCabinet, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.Gen4, 0) },

            //*************************************
            // SIMULATORS / SPECIAL HARDWARE
            //*************************************
            //Toolbox simulators
            { "91", new DeviceInfo("SimulatorToolbox36", "Toolbox Simulator 36", LocationTypes.OpticalToolBox, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.NoHardware, 4, true) },
            { "92", new DeviceInfo("SimulatorToolbox54", "Toolbox Simulator 54", LocationTypes.OpticalToolBox, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.NoHardware, 6, true) },

            //RFIDCab Simulator
            { "93", new DeviceInfo("SimulatorRFIDCab", "RFID Cabinet Simulator", LocationTypes.RfidCabinet, BatteryControlConfig.UPS_Only, DeviceInfo.HardwareVersionTypes.NoHardware, 0, true) },

            //Locker Hub Simulator
            { "97", new DeviceInfo("SimulatorLockerHub", "Locker Hub Simulator", LocationTypes.LockerHub, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.NoHardware, 0, true) },

            //RFID Rolling Portal Emulator
            { "98", new DeviceInfo("L5ATCPORTAL", "RFID Portal Emulator", LocationTypes.Portal, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.NoHardware, 0, true) },

            //Data logger
            { "99", new DeviceInfo("ToolCrib", GUIStrings.ToolCrib, LocationTypes.ToolCrib, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.NoHardware, 0) },

            //Keyless Entry Simulator
            { "9A", new DeviceInfo("SimulatorNTC", "Keyless Entry Simulator", LocationTypes.KeylessEntry, BatteryControlConfig.Double_UPS_Only, DeviceInfo.HardwareVersionTypes.NoHardware, 0, true) },

            //Rotary Tambour Simulator
            { "9B", new DeviceInfo("SimulatorRotaryTambour", "Rotary Tambour Simulator", LocationTypes.RotaryTambour, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.NoHardware, 0, true) },

            //*****************
            // AUTOCRIB
            //*****************

            //Locker Hub
            { "A7", new DeviceInfo("L5ATCFHxxxxx", "Locker Hub", LocationTypes.LockerHub, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.Autocrib, 0) },

            //RFID Rolling Portal
            { "A8", new DeviceInfo("L5ATCPORTAL", GUIStrings.Model_A8, LocationTypes.Portal, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.Autocrib, 0) },

            //Rotary Tambour
            { "AB", new DeviceInfo("L5ATCROTARY", "Rotary Tambour", LocationTypes.RotaryTambour, BatteryControlConfig.NoBatteriesOrUPS, DeviceInfo.HardwareVersionTypes.Autocrib, 0) },

            //Locker Room Keyless Entry
            { "EA", new DeviceInfo("NTC", "Keyless Entry Toolbox", LocationTypes.KeylessEntry, BatteryControlConfig.Double_UPS_Only, DeviceInfo.HardwareVersionTypes.PiBoard, 0) },

        };

        /// <summary>
        /// The letters skip "I" and "O", so 2007 to 2030 uses 24 letters, and YearCodes has no
        /// entry for any year outside that range.
        /// </summary>
        private static readonly Dictionary<int, string> YearCodes = new Dictionary<int, string>()
        {
            {2007, "A"},
            {2008, "B"},
            {2009, "C"},
            {2010, "D"},
            {2011, "E"},
            {2012, "F"},
            {2013, "G"},
            {2014, "H"},
            {2015, "J"},
            {2016, "K"},
            {2017, "L"},
            {2018, "M"},
            {2019, "N"},
            {2020, "P"},
            {2021, "Q"},
            {2022, "R"},
            {2023, "S"},
            {2024, "T"},
            {2025, "U"},
            {2026, "V"},
            {2027, "W"},
            {2028, "X"},
            {2029, "Y"},
            {2030, "Z"},
        };

        /// <summary>
        /// The order must stay January to December, because GetSerialNumberPrefix indexes this
        /// array by month minus 1.
        /// </summary>
        private static readonly string[] MonthCodes = new []
        {
            "A",
            "B",
            "C",
            "D",
            "E",
            "F",
            "G",
            "H",
            "J",
            "K",
            "L",
            "M"
        };

        //Special serial numbers that change in the middle of the supplied serial numer. This case for 43 and 44 is where they might change from RF to Toolbox
        private static DeviceInfo CheckForSpecialCaseSerialNumbers(string serialNumber)
        {
            // Only this one date code triggers special handling; every other date returns null so
            // the caller falls back to the model table.
            if (ExtractDateCode(serialNumber) == "FJ")
            {
                string modelNum = ExtractModelNumber(serialNumber);
                int productNumber = ExtractProductNumber(serialNumber);

                // Only product numbers 2 to 12 of model 43 with date code "FJ" are remapped.
                // Product 1 and anything above 12 keep the normal model 43 lookup.
                if (modelNum == "43" && productNumber > 1 && productNumber <= 12)
                {
                    //Quick way to get the DeviceInfo from 41 since we use the same model type
                    return ValidModelNumbers["41"];
                }
                else if (modelNum == "44" && productNumber > 1 && productNumber <= 23)
                {
                    // Product numbers 2 to 23 of model 44 in date code "FJ" report the model 42
                    // details instead.
                    return ValidModelNumbers["42"];
                }
            }

            return null;
        }

        //Method used to generate the prefix (aka serial number without manufacturing number)
        //used by GetNextSerialNumber
        public static string GetSerialNumberPrefix(LocationTypes type, DateTime theDate)
        {
            //Determine the two-letter Model Number
            var mn = ValidModelNumbers.First(m => m.Value.Type == type && !m.Value.IsEmulator).Key;

            //Determine the letter for the given year
            YearCodes.TryGetValue(theDate.Year, out var year);

            // Month 1 to 12 maps to MonthCodes index 0 to 11, e.g. March gives "C". A year outside
            // 2007 to 2030 leaves year null and falls back to "A", so the prefix for 2031 repeats
            // the 2007 code. Example: model "31", June 2020 gives "Z31FP".
            return $"Z{mn}{MonthCodes[theDate.Month - 1]}{year ?? "A"}";
        }
    }
}
