/*
 * Describes a set of rotary tambour towers, each identified by its ComPort string, plus a flag for
 * an attached locker hub. It provides a static validation of the towers' ports and a one-line log
 * text built from each tower's own LogInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    [Serializable]
    public class RotaryTambourSetupInfo : ILoggable
    {
        public List<RotaryTambourTowerInfo> Towers { get; set; }

        public bool LockerHubAttached { get; set; }

        #region Validation

        public static List<ValidationError> Validate(RotaryTambourSetupInfo setupInfo)
        {
            var validationResults = new List<ValidationError>();
            if (setupInfo == null)
            {
                validationResults.Add(new ValidationError(-1, ValidationErrorTypes.FieldCannotBeBlank, FieldTypes.GeneralMember, nameof(RotaryTambourSetupInfo), null));
                return validationResults;
            }

            if (setupInfo.Towers != null)
            {
                // Compares the number of distinct ports, ignoring case, with the total, so "COM3"
                // and "com3" count as duplicates. A null Towers list yields no errors, and
                // LockerHubAttached is never checked.
                if (setupInfo.Towers.Select(t => t.ComPort).Distinct(StringComparer.OrdinalIgnoreCase).Count() != setupInfo.Towers.Count())
                {
                    validationResults.Add(new ValidationError(-1, ValidationErrorTypes.NotUnique, FieldTypes.Name, "ComPort", null));
                }
                // Checked apart from uniqueness, so two blank ports produce both a NotUnique and a
                // FieldCannotBeBlank error.
                if (setupInfo.Towers.Any(t => string.IsNullOrWhiteSpace(t.ComPort)))
                {
                    validationResults.Add(new ValidationError(-1, ValidationErrorTypes.FieldCannotBeBlank, FieldTypes.GeneralMember, "ComPort", null));
                }
            }


            return validationResults;
        }

        #endregion Validation

        #region Logging

        public string LogInfo()
        {
            // Tower entries are joined with commas, and each ends in "; " from the tower's own
            // LogInfo.
            return $"{(Towers != null ? string.Join(",", Towers.Select(t => t.LogInfo())) : "no towers")}; {nameof(LockerHubAttached)}: {LockerHubAttached}; ";
        }

        #endregion Logging
    }

    [Serializable]
    public class RotaryTambourTowerInfo : ILoggable
    {
        public string ComPort { get; set; }

        public RotaryTambourTowerInfo() { }

        public string LogInfo()
        {
            return $"{nameof(ComPort)}: {ComPort}; ";
        }
    }
}
