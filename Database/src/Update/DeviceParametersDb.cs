/*
 * Stores and checks device settings as named parameter rows, one per ParameterNamesDevice member,
 * where each row has typed value slots for text, date, number, double and boolean.
 * ValidateDeviceParameters repairs the table in place: it inserts defaults for names with no row,
 * overwrites rows that fail IsValidDeviceParameter with rows from GetDefaultDeviceParameter, then
 * runs the service-parameter check. GetDeviceParameters reads all rows into one
 * WcfDeviceParameters object and substitutes defaults in memory for invalid rows.
 * UpdateSingleParameter validates one write, saves it, and queues a device backup for backed-up
 * names. The validator, the default builder and the reader each switch over the same enum, and
 * each throws NotImplementedException for a member it has no case for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.DisplayClasses;

namespace Database.Update
{
    /// <summary>
    /// Builds on the name-keyed storage inherited from AbstractParametersDb (GetByName, Add,
    /// Update, GetListOfAll and mDbConnection) and adds the device name set, the per-name
    /// validation rules and the defaults.
    /// </summary>
    public class DeviceParametersDb : AbstractParametersDb, IDbUpdaterBulk<WcfParameter>
    {
        /// <summary>
        /// Inclusive bounds for RFIDReadTimeMilliSecs, so 6000 and 20000 pass and 5999 fails. The
        /// default of 8000 lies inside the bounds and is what a missing or invalid row becomes.
        /// </summary>
        public const int RFID_READ_TIME_MILLISECS_MAX_VALUE = 20000;
        public const int RFID_READ_TIME_MILLISECS_MIN_VALUE = 6000;
        public const int RFID_READ_TIME_MILLISECS_DEFAULT_VALUE = 8000;

        /// <summary>
        /// Inclusive bounds shared by LockDelayCount and UnlockDelayCount. The upper bound is
        /// Int16.MaxValue (32767), and both settings default to 5000.
        /// </summary>
        public const int LOCK_DELAY_COUNT_MAX_VALUE = Int16.MaxValue;
        public const int LOCK_DELAY_COUNT_MIN_VALUE = 100;
        public const int LOCK_DELAY_COUNT_DEFAULT_VALUE = 5000;

        public DeviceParametersDb(System.Data.Common.DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        /// <summary>
        /// Looks the row up by the enum member's name and returns what GetByName gives. No
        /// validation or default is applied, so an invalid or missing row comes back as stored.
        /// </summary>
        public WcfParameter Get(ParameterNamesDevice paramName)
        {
            return GetByName(paramName.ToString());
        }

        /// <summary>
        /// Upserts each parameter by name: a name with no row is inserted and an existing row is
        /// overwritten. Unlike UpdateSingleParameter, no validation runs here, and the results of
        /// Add and Update are not used.
        /// </summary>
        public void Add(List<WcfParameter> parameters)
        {
            parameters.ForEach(p =>
            {
                if (GetByName(p.Name) == null)
                {
                    base.Add(p);
                }
                else
                {
                    Update(p);
                }
            });
        }

        /// <summary>
        /// Returns false if any default insert or repair update fails, or if the service-parameter
        /// check fails. Stored rows are classified first, then missing names are inserted, then
        /// invalid rows are rewritten.
        /// </summary>
        public bool ValidateDeviceParameters()
        {
            var ret = true;

            // Holds the enum names not yet matched to a row. Each stored row with a matching name
            // removes its entry, so the names left after the loop are the ones with no row.
            var dbParamValues = Enum.GetNames(typeof(ParameterNamesDevice)).ToList();
            var invalidDbParameters = new List<WcfParameter>();

            var dbParams = GetListOfAll();
            foreach (var p in dbParams)
            {
                // A second stored row with an already removed name finds no match and falls into
                // the ignored branch, so only the first row for each name is checked.
                var matchingParamString = dbParamValues.FirstOrDefault(p0 => p0 == p.Name);
                if (matchingParamString != null)
                {
                    dbParamValues.Remove(matchingParamString);
                    // This parse cannot fail because the string came from Enum.GetNames.
                    var deviceParam = (ParameterNamesDevice)Enum.Parse(typeof(ParameterNamesDevice), matchingParamString);
                    if(!IsValidDeviceParameter(deviceParam, p))
                    {
                        invalidDbParameters.Add(p);
                    }
                }
                else
                {
                    //it's possible that settings were saved for other devices with
                    //a version of software having more parameters than this version
                    //okay to continue
                }
            }

            if (dbParamValues.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                // The log is written in finally, so the lines collected so far are kept even if
                // building or inserting a default throws partway through.
                try
                {
                    foreach (var p in dbParamValues)
                    {
                        var p0 = GetDefaultDeviceParameter((ParameterNamesDevice)Enum.Parse(typeof(ParameterNamesDevice), p));
                        // A false result marks the whole validation as failed, but the loop still
                        // continues with the remaining names.
                        if (base.Add(p0))
                        {
                            sb.AppendLine("Added parameter to db: " + p0.LogInfo());
                        }
                        else
                        {
                            sb.AppendLine("ERROR: Failed to add parameter to db: " + p0.LogInfo());
                            ret = false;
                        }
                    }
                }
                finally
                {
                    Common.Log.Write(sb.ToString());
                }
            }

            // Each invalid row is replaced as a whole by its default, which drops every stored
            // slot and not just the bad one. Its name parses because it matched an enum name
            // earlier.
            foreach (var p in invalidDbParameters)
            {
                var p0 = GetDefaultDeviceParameter((ParameterNamesDevice)Enum.Parse(typeof(ParameterNamesDevice), p.Name));
                if (Update(p0))
                {
                    Common.Log.Write(Common.Log.Type.WARN, "Updated invalid parameter {0} to default: {1}", p.LogInfo(), p0.LogInfo());
                }
                else
                {
                    Common.Log.Write(Common.Log.Type.ERROR, "Failed to update invalid parameter {0} to default: {1}", p.LogInfo(), p0.LogInfo());
                    ret = false;
                }
            }

            // &= evaluates the right side even when ret is already false, so the service
            // parameters are always validated and repaired too.
            ret &= new ServiceParametersDb(mDbConnection).ValidateServiceParameters();

            return ret;
        }

        /// <summary>
        /// Assembles a snapshot of the table. Rows with unparsable names are skipped. An invalid
        /// row is replaced by its default only in the returned object, not in the table. An enum
        /// member with no row leaves its field as WcfDeviceParameters sets it.
        /// </summary>
        public WcfDeviceParameters GetDeviceParameters()
        {
            var deviceParams = new WcfDeviceParameters();
            deviceParams.ServiceParameters = new ServiceParametersDb(mDbConnection).GetServiceParameters();

            var dbParams = GetListOfAll();
            foreach(var p in dbParams)
            {
                ParameterNamesDevice paramNameEnum;
                // Skips rows whose names do not parse as this enum, which matches how
                // ValidateDeviceParameters ignores unknown names.
                if(Enum.TryParse(p.Name, out paramNameEnum))
                {
                    //need to handle invalid parameters
                    WcfParameter newP; //new parameter object, if p is invalid and requires defaults
                    
                    // The .Value reads below rely on this swap: IsValidDeviceParameter requires
                    // the slot for those names, and GetDefaultDeviceParameter fills it.
                    if(!IsValidDeviceParameter(paramNameEnum, p))
                    {
                        newP = GetDefaultDeviceParameter(paramNameEnum);
                    }
                    else
                    {
                        newP = p;
                    }

                    switch (paramNameEnum)
                    {
                        case ParameterNamesDevice.CameraRgbLock:
                            // GetValueOrDefault reads a null flag as false.
                            deviceParams.CameraRgbLock = newP.ValueBoolean.GetValueOrDefault();
                            break;
                        case ParameterNamesDevice.Locked:
                            deviceParams.Locked = newP.ValueBoolean.Value;
                            break;
                        // One ProperShutdown row carries three values: the flag, the logged-in
                        // employee id in ValueLong, and the heartbeat in ValueDateTime. Validation
                        // requires the flag and the time but allows a null employee id.
                        case ParameterNamesDevice.ProperShutdown:
                            deviceParams.ProperShutdown = newP.ValueBoolean.Value;
                            deviceParams.LoggedInEmployeeId = newP.ValueLong;
                            deviceParams.HeartbeatTime = newP.ValueDateTime.Value;
                            break;
                        // Host name, port and HTTPS flag share this row. Validation accepts any
                        // content here, so a missing port reads as 0 and a missing flag as false.
                        case ParameterNamesDevice.ServiceConnectionComputerName:
                            deviceParams.ServiceConnectionParams.ComputerName = newP.ValueText;
                            deviceParams.ServiceConnectionParams.Port = newP.ValueLong.GetValueOrDefault();
                            deviceParams.ServiceConnectionParams.UseHttps = newP.ValueBoolean.GetValueOrDefault();
                            break;
                        case ParameterNamesDevice.ServiceConnectionHttpsServicePath:
                            deviceParams.ServiceConnectionParams.HttpsServicePath = newP.ValueText;
                            break;
                        case ParameterNamesDevice.ServiceConnectionHttpsStreamingPath:
                            deviceParams.ServiceConnectionParams.HttpsStreamingPath = newP.ValueText;
                            break;
                        case ParameterNamesDevice.FileSyncTimeStamp:
                            deviceParams.FileSyncTimeStamp = newP.ValueDateTime;
                            break;
                        case ParameterNamesDevice.HardwareConfig:
                            // Casts the stored number to the enum. Validation has already checked
                            // with Enum.IsDefined that the number names a member.
                            deviceParams.HardwareConfig = (DeviceHardwareTypes)newP.ValueLong.Value;
                            break;
                        case ParameterNamesDevice.LastEmployeeAccessName:
                            deviceParams.LastEmployeeAccessName = newP.ValueText;
                            break;
                        case ParameterNamesDevice.LockDelayCount:
                            deviceParams.LockDelayCount = newP.ValueLong.Value;
                            break;
                        case ParameterNamesDevice.RechargeableHardwareConfig:
                            deviceParams.RechargeableHardwareConfig = (BatteryControlConfig)newP.ValueLong.Value;
                            break;
                        // This one row holds the credential type in ValueLong and its token in
                        // ValueText, so both fields are filled from it.
                        case ParameterNamesDevice.ResumeJoinServiceCredentialType:
                            deviceParams.ResumeJoinServiceCredentialType = newP.ValueLong;
                            deviceParams.ResumeJoinServiceToken = newP.ValueText;
                            break;
                        case ParameterNamesDevice.ResumeJoinServiceToken2:
                            deviceParams.ResumeJoinServiceToken2 = newP.ValueText;
                            break;
                        case ParameterNamesDevice.RFIDDiagnosticTag:
                            deviceParams.RfidDiagnosticTag = newP.ValueText;
                            break;
                        case ParameterNamesDevice.SerialNumber:
                            deviceParams.SerialNumber = newP.ValueText;
                            break;
                        // Validation requires a ValueLong for this setting, so the read below
                        // has a value.
                        case ParameterNamesDevice.ServiceLockoutFailedAttempts:
                            deviceParams.ServiceLockoutFailedAttempts = newP.ValueLong.Value;
                            break;
                        case ParameterNamesDevice.UnlockDelayCount:
                            deviceParams.UnlockDelayCount = newP.ValueLong.Value;
                            break;
                        case ParameterNamesDevice.PrinterLabel:
                            // A printer is set only when an id is stored, and validation then
                            // guarantees a non-empty name. With no id, the field is left
                            // untouched.
                            if (newP.ValueLong != null)
                            {
                                deviceParams.PrinterLabel = new NameId(newP.ValueLong.Value, newP.ValueText);
                            }
                            break;
                        case ParameterNamesDevice.PrinterReceipt:
                            if (newP.ValueLong != null)
                            {
                                deviceParams.PrinterReceipt = new NameId(newP.ValueLong.Value, newP.ValueText);
                            }
                            break;
                        case ParameterNamesDevice.RFIDReadTimeMilliSecs:
                            deviceParams.RfidReadTimeMilliSecs = newP.ValueLong.Value;
                            break;
                        case ParameterNamesDevice.SecondaryBadgeReaderDeviceID:
                            deviceParams.SecondaryBadgeReaderDeviceID = newP.ValueLong;
                            break;
                        case ParameterNamesDevice.RFIDReaderConfig:
                            deviceParams.RfidReaderConfig = newP.ValueText;
                            break;
                        case ParameterNamesDevice.InitialServiceConnectionCompleted:
                            deviceParams.InitialServiceConnectionCompleted = newP.ValueBoolean.Value;
                            break;
                        case ParameterNamesDevice.SecurityCamerasEnabled:
                            deviceParams.SecurityCamerasEnabled = newP.ValueBoolean.Value;
                            break;
                        case ParameterNamesDevice.DeviceTokenString:
                            deviceParams.DeviceTokenString = newP.ValueText;
                            break;
                        case ParameterNamesDevice.HasLockerHub:
                            deviceParams.HasLockerHub = newP.ValueBoolean.GetValueOrDefault();
                            break;
                        case ParameterNamesDevice.MacAddresses:
                            deviceParams.MacAddresses = newP.ValueText;
                            break;
                        case ParameterNamesDevice.ForceWindowsPiNetworkSetup:
                            deviceParams.ForceWindowsPiNetworkSetup = newP.ValueBoolean.GetValueOrDefault();
                            break;
                        default:
                            // This is reached only for a member that the validator and the default
                            // builder handle but this switch does not.
                            throw new NotImplementedException(string.Format("Device parameter {0} not implemented", paramNameEnum));
                    }
                }
            }
            return deviceParams;
        }

        /// <summary>
        /// With useDefault set, the other arguments are ignored and the default row is used;
        /// otherwise the given slots are used, with unset ones null. Example: RFIDReadTimeMilliSecs
        /// with valueLong 5000 is below 6000, so the call logs and throws ArgumentException and
        /// saves nothing. With 8000, the value is stored.
        /// </summary>
        public void UpdateSingleParameter(ParameterNamesDevice paramName, string valueText = null, DateTime? valueDateTime = null, int? valueLong = null, double? valueDouble = null, bool? valueBoolean = null, bool useDefault = false)
        {
            var p = useDefault ? GetDefaultDeviceParameter(paramName) :
            new WcfParameter
            (
                paramName,
                valueText,
                valueDateTime,
                valueLong,
                valueDouble,
                valueBoolean
            );

            if (IsValidDeviceParameter(paramName, p))
            {
                Update(p);
                AddPendingUpdate(paramName);
            }
            else
            {
                Common.Log.Write(Common.Log.Type.ERROR, string.Format("{0}: {1}", paramName, p.LogInfo()));
                throw new ArgumentException("Invalid device parameter");
            }
        }

        /// <summary>
        /// Filters on IsBackedUp, so settings outside the backed-up set change without queueing a
        /// device backup.
        /// </summary>
        private void AddPendingUpdate(ParameterNamesDevice paramName)
        {
            if (paramName.IsBackedUp())
            {
                AddPendingUpdate();
            }
        }

        /// <summary>
        /// Records a NeedsDeviceBackup pending update for the current device's inventory location,
        /// stamped with the current UTC time. Because it is public, it can also be called without a
        /// parameter change.
        /// </summary>
        public void AddPendingUpdate()
        {
            var locationId = new Database.Getters.WcfDeviceGetter(mDbConnection, null, null).GetForCurrentDevice().InventoryLocationId;
            new PendingUpdateDb(mDbConnection).UpdateForDevice(new WcfPendingUpdate { UpdateType = PendingUpdateTypes.NeedsDeviceBackup, TimeUpdated = DateTime.UtcNow, LocationId = locationId });
        }
        
        /// <summary>
        /// Checks a row against the expected name and the slots that name needs; slots not
        /// mentioned for a name are ignored. A row whose name differs from the member's exact name
        /// is invalid whatever its values.
        /// </summary>
        private bool IsValidDeviceParameter(ParameterNamesDevice paramName, WcfParameter parameter)
        {
            bool ret;

            if (paramName.ToString() != parameter.Name)
            {
                ret = false;
            }
            else
            {
                switch (paramName)
                {
                    case ParameterNamesDevice.CameraRgbLock: //default false
                        ret = parameter.ValueBoolean != null;
                        break;
                    case ParameterNamesDevice.Locked: //default true
                        ret = parameter.ValueBoolean != null;
                        break;
                    case ParameterNamesDevice.ProperShutdown:
                        ret = parameter.ValueBoolean != null && parameter.ValueDateTime != null;
                        break;
                    case ParameterNamesDevice.ServiceConnectionComputerName:
                        ret = true;
                        break;
                    case ParameterNamesDevice.ServiceConnectionHttpsServicePath:
                    case ParameterNamesDevice.ServiceConnectionHttpsStreamingPath:
                        ret = true;
                        break;
                    case ParameterNamesDevice.FileSyncTimeStamp:
                        ret = true;
                        break;
                    case ParameterNamesDevice.HardwareConfig:
                        // Requires a number that Enum.IsDefined accepts as a DeviceHardwareTypes
                        // member, so an unknown hardware code is treated as invalid and reset to
                        // the default.
                        ret = parameter.ValueLong != null && Enum.IsDefined(typeof(DeviceHardwareTypes), (int)parameter.ValueLong);
                        break;
                    case ParameterNamesDevice.LastEmployeeAccessName:
                        ret = true;
                        break;
                    case ParameterNamesDevice.LockDelayCount:
                        // Inclusive range 100 to 32767: 99 and 40000 are invalid, 5000 is valid.
                        ret = parameter.ValueLong != null && parameter.ValueLong >= LOCK_DELAY_COUNT_MIN_VALUE && parameter.ValueLong <= LOCK_DELAY_COUNT_MAX_VALUE;
                        break;
                    case ParameterNamesDevice.RechargeableHardwareConfig:
                        ret = parameter.ValueLong != null && Enum.IsDefined(typeof(BatteryControlConfig), (int)parameter.ValueLong);
                        break;
                    case ParameterNamesDevice.ResumeJoinServiceCredentialType:
                        // Type and token are checked together. Types 0 and 1 need a token that is
                        // not blank, and other types accept any token. With no type, the token
                        // must be exactly null. Example: type 1 with a token of spaces fails, type
                        // 2 with a null token passes, and no type with an empty token fails.
                        if(parameter.ValueLong != null)
                        {
                            if((parameter.ValueLong == 0 || parameter.ValueLong == 1) && string.IsNullOrWhiteSpace(parameter.ValueText))
                            {
                                ret = false;
                            }
                            else
                            {
                                ret = true;
                            }
                        }
                        else if(parameter.ValueText == null)
                        {
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                        }
                        break;
                    case ParameterNamesDevice.ResumeJoinServiceToken2:
                        ret = true;
                        break;
                    case ParameterNamesDevice.RFIDDiagnosticTag:
                        ret = true;
                        break;
                    case ParameterNamesDevice.SerialNumber:
                        ret= true;
                        break;
                    case ParameterNamesDevice.ServiceLockoutFailedAttempts:
                        ret = parameter.ValueLong != null;
                        break;
                    case ParameterNamesDevice.SecondaryBadgeReaderDeviceID:
                        ret = true;
                        break;
                    case ParameterNamesDevice.UnlockDelayCount:
                        ret = parameter.ValueLong != null && parameter.ValueLong >= LOCK_DELAY_COUNT_MIN_VALUE && parameter.ValueLong <= LOCK_DELAY_COUNT_MAX_VALUE;
                        break;
                    case ParameterNamesDevice.PrinterLabel:
                    case ParameterNamesDevice.PrinterReceipt:
                        // Valid either as no printer (a null id with any name) or as an id
                        // together with a non-empty name.
                        ret = (parameter.ValueLong == null || !string.IsNullOrEmpty(parameter.ValueText));
                        break;
                    case ParameterNamesDevice.RFIDReadTimeMilliSecs:
                        ret = (parameter.ValueLong != null && parameter.ValueLong >= RFID_READ_TIME_MILLISECS_MIN_VALUE && parameter.ValueLong <= RFID_READ_TIME_MILLISECS_MAX_VALUE);
                        break;
                    case ParameterNamesDevice.RFIDReaderConfig:
                        ret = true;
                        break;
                    case ParameterNamesDevice.InitialServiceConnectionCompleted:
                        ret = parameter.ValueBoolean != null;
                        break;
                    case ParameterNamesDevice.SecurityCamerasEnabled:
                        ret = parameter.ValueBoolean != null;
                        break;
                    case ParameterNamesDevice.DeviceTokenString:
                        ret = true;
                        break;
                    case ParameterNamesDevice.HasLockerHub:
                        ret = parameter.ValueBoolean != null;
                        break;
                    case ParameterNamesDevice.MacAddresses:
                        ret = true;
                        break;
                    case ParameterNamesDevice.ForceWindowsPiNetworkSetup:
                        ret = true;
                        break;
                    // Throws for a member with no case, which also stops ValidateDeviceParameters
                    // and GetDeviceParameters when a row for such a member exists.
                    default:
                        throw new NotImplementedException(string.Format("Device parameter {0} not implemented", paramName));

                }
            }

            return ret;
        }
        
        /// <summary>
        /// Builds the fallback row for a name: all slots start null and each case sets only what it
        /// needs. ValidateDeviceParameters inserts these rows or writes them over invalid ones,
        /// GetDeviceParameters returns them in place of invalid rows, and UpdateSingleParameter
        /// saves them when useDefault is set.
        /// </summary>
        private WcfParameter GetDefaultDeviceParameter(ParameterNamesDevice deviceParameter)
        {
            var p = new WcfParameter(deviceParameter, null, null, null, null, null);
            switch (deviceParameter)
            {
                case ParameterNamesDevice.CameraRgbLock:
                    p.ValueBoolean = false;
                    break;
                case ParameterNamesDevice.Locked:
                    p.ValueBoolean = true;
                    break;
                case ParameterNamesDevice.ProperShutdown:
                    p.ValueBoolean = true;
                    // Each call stamps the current UTC time as the heartbeat, so defaults built at
                    // different moments differ.
                    p.ValueDateTime = DateTime.UtcNow;
                    p.ValueLong = null;
                    break;
                case ParameterNamesDevice.ServiceConnectionComputerName:
                    p.ValueBoolean = false;
                    p.ValueText = null;
                    p.ValueLong = null;
                    break;
                case ParameterNamesDevice.ServiceConnectionHttpsServicePath:
                case ParameterNamesDevice.ServiceConnectionHttpsStreamingPath:
                    p.ValueText = null;
                    break;
                case ParameterNamesDevice.FileSyncTimeStamp:
                    p.ValueDateTime = null;
                    break;
                case ParameterNamesDevice.HardwareConfig:
                    p.ValueLong = 0;
                    break;
                case ParameterNamesDevice.LockDelayCount:
                    p.ValueLong = LOCK_DELAY_COUNT_DEFAULT_VALUE;
                    break;
                case ParameterNamesDevice.RechargeableHardwareConfig:
                    p.ValueLong = (int)BatteryControlConfig.None;
                    break;
                case ParameterNamesDevice.ResumeJoinServiceCredentialType:
                    p.ValueText = null;
                    p.ValueLong = null;
                    break;
                case ParameterNamesDevice.ResumeJoinServiceToken2:
                    p.ValueText = null;
                    break;
                case ParameterNamesDevice.RFIDDiagnosticTag:
                    // Both names leave every slot null, which validation accepts for them.
                    break;
                case ParameterNamesDevice.SerialNumber:
                    break;
                case ParameterNamesDevice.LastEmployeeAccessName:
                    // Uses an empty string rather than null, unlike the other text defaults.
                    p.ValueText = string.Empty;
                    break;
                case ParameterNamesDevice.ServiceLockoutFailedAttempts:
                    p.ValueLong = 0;
                    break;
                case ParameterNamesDevice.UnlockDelayCount:
                    p.ValueLong = LOCK_DELAY_COUNT_DEFAULT_VALUE;
                    break;
                case ParameterNamesDevice.PrinterLabel:
                case ParameterNamesDevice.PrinterReceipt:
                    p.ValueLong = null;
                    break;
                case ParameterNamesDevice.RFIDReadTimeMilliSecs:
                    p.ValueLong = RFID_READ_TIME_MILLISECS_DEFAULT_VALUE;
                    break;
                case ParameterNamesDevice.SecondaryBadgeReaderDeviceID:
                    p.ValueLong = null;
                    break;
                case ParameterNamesDevice.RFIDReaderConfig:
                    p.ValueText = null;
                    break;                
                case ParameterNamesDevice.InitialServiceConnectionCompleted:
                    p.ValueBoolean = true;
                    break;
                case ParameterNamesDevice.SecurityCamerasEnabled:
                    p.ValueBoolean = true;
                    break;
                case ParameterNamesDevice.DeviceTokenString:
                    p.ValueText = null;
                    break;
                case ParameterNamesDevice.HasLockerHub:
                    p.ValueBoolean = false;
                    break;
                case ParameterNamesDevice.MacAddresses:
                    p.ValueText = null;
                    break;
                case ParameterNamesDevice.ForceWindowsPiNetworkSetup:
                    p.ValueBoolean = false;
                    break;
                default:
                    throw new NotImplementedException(string.Format("Device parameter {0} not implemented", p));

            }
            return p;
        }
    }
}
