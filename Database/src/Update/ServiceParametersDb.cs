/*
 * Reads, validates, repairs and writes the service parameter rows, each named by a
 * ParameterNamesService member and holding text, date, long, double and boolean slots. Reads go
 * through the base class's GetByName or GetListOfAll. IsValidServiceParameter decides per name
 * whether a stored row is usable, and GetDefaultServiceParameter supplies the replacement when it
 * is not. ValidateServiceParameters writes those defaults back, adding missing rows and
 * overwriting invalid ones, while GetServiceParameters only substitutes them in memory as it fills
 * a WcfServiceParameters. UpdateServiceParameters goes the other way, turning a
 * WcfServiceParameters into UpdateSingleParameter calls and reporting failed writes through the
 * shared mUpdateFailed flag.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using Common;
using Database.DisplayClasses;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    /// <summary>
    /// Every ParameterNamesService member needs a case in GetDefaultServiceParameter,
    /// IsValidServiceParameter and GetServiceParameters, because each of those switches throws
    /// NotImplementedException for a name it does not handle.
    /// </summary>
    public class ServiceParametersDb : AbstractParametersDb
    {
        /// <summary>
        /// The connection goes to the base class, and the same mDbConnection is reused for the
        /// UserDomainsDb instances created when authentication data is read or written.
        /// </summary>
        public ServiceParametersDb(DbConnection dbConnection)
            : base(dbConnection)
        { }

        /// <summary>
        /// Set by UpdateSingleParameter when the base Update returns false. UpdateServiceParameters
        /// clears it at its start and turns it into its return value; a direct
        /// UpdateSingleParameter call sets it, but nothing reads it until the next
        /// UpdateServiceParameters, which clears it first.
        /// </summary>
        private bool mUpdateFailed;

        /// <summary>
        /// Returns whatever GetByName yields for the enum name's text, with no validity check and
        /// no default.
        /// </summary>
        public WcfParameter Get(ParameterNamesService paramName)
        {
            return GetByName(paramName.ToString());
        }

        /// <summary>
        /// Combines Get and ValidateSingleParameter, so the caller receives either the stored row
        /// or an in-memory default; the default is not written back.
        /// </summary>
        private WcfParameter GetValidParameter(ParameterNamesService paramName)
        {
            return ValidateSingleParameter(Get(paramName), paramName);
        }


        /// <summary>
        /// Returns the parameter itself when it passes IsValidServiceParameter for this name,
        /// otherwise a fresh row from GetDefaultServiceParameter. Example: a
        /// TRACKING_BAGS_AUTO_CREATE row with a null ValueBoolean fails the check, so the default
        /// with ValueBoolean true is returned instead.
        /// </summary>
        private WcfParameter ValidateSingleParameter(WcfParameter parameter, ParameterNamesService parameterName)
        {
            WcfParameter retVal;

            if (!IsValidServiceParameter(parameterName, parameter))
            {
                retVal = GetDefaultServiceParameter(parameterName);
            }
            else
            {
                retVal = parameter;
            }

            return retVal;
        }

        /// <summary>
        /// Because an invalid row is swapped for the default, a stored row without a boolean reads
        /// as true here.
        /// </summary>
        public bool GetTrackingBagsAutoCreate()
        {
            return GetValidParameter(ParameterNamesService.TRACKING_BAGS_AUTO_CREATE).ValueBoolean.Value;
        }

        /// <summary>
        /// Repairs the stored table so it holds a valid row for every enum name: missing names are
        /// added with defaults first, then rows that fail validation are overwritten with defaults.
        /// Both loops carry on past a failed Add or Update, and the method returns false if any of
        /// them failed. Example: with no SMTP_FROM_NAME row and a TRACKING_BAGS_AUTO_CREATE row
        /// whose boolean is null, the first is added with empty text and the second is updated to
        /// true.
        /// </summary>
        public Boolean ValidateServiceParameters()
        {
            Boolean success = true;
            // Starts with every enum name and strikes each one off when a stored row with that
            // name is found, so the names left at the end have no row at all.
            var missingServ = Enum.GetNames(typeof(ParameterNamesService)).ToList();
            List<WcfParameter> invalid = new List<WcfParameter>();
            var parameters = GetListOfAll();

            // Rows whose names are not enum names are ignored. A name is removed from the list on
            // its first match, so a second row with the same name finds no match and is neither
            // validated nor repaired.
            foreach (WcfParameter generic in parameters)
            {
                var match = missingServ.FirstOrDefault(p => p == generic.Name);
                if (match != null)
                {
                    missingServ.Remove(match);

                    // Parse cannot fail here because match came from Enum.GetNames of the same
                    // type.
                    ParameterNamesService paramName = (ParameterNamesService)Enum.Parse(typeof(ParameterNamesService), match);

                    if (!IsValidServiceParameter(paramName, generic))
                    {
                        invalid.Add(generic);
                    }

                    continue;
                }
            }
            // Success and error lines are collected in one StringBuilder and written as a single
            // log entry; the finally block still writes what was collected if Add or
            // GetDefaultServiceParameter throws.
            if (missingServ.Count > 0)
            {
                var sb = new StringBuilder();
                try
                {
                    foreach (var missing in missingServ)
                    {
                        var newParameter =
                            GetDefaultServiceParameter(
                                (ParameterNamesService) Enum.Parse(typeof(ParameterNamesService), missing));

                        if (Add(newParameter))
                        {
                            sb.AppendLine("Added parameter to db: " + newParameter.LogInfo());
                        }
                        else
                        {
                            sb.AppendLine("ERROR: Failed to add parameter to db: " + newParameter.LogInfo());

                            success = false;
                        }
                    }
                }
                finally
                {
                    Log.Write(sb.ToString());
                } 
            }

            // The whole default WcfParameter is passed to Update, not just the slot that failed.
            // Parsing p.Name cannot fail, since only rows that matched an enum name were queued.
            foreach (var p in invalid)
            {
                var updateTo =
                    GetDefaultServiceParameter(
                        (ParameterNamesService) Enum.Parse(typeof (ParameterNamesService), p.Name));

                if (Update(updateTo))
                {
                    Log.Write(Log.Type.Warning, "Updated invalid parameter {0} to default: {1}", p.LogInfo(), updateTo.LogInfo());
                }
                else
                {
                    Log.Write(Log.Type.Error,  "Failed to update invalid parameter {0} to default: {1}", p.LogInfo(), updateTo.LogInfo());
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Builds the WcfServiceParameters sent out: each stored row whose name parses as an enum
        /// member is validated, swapped for its default in memory if invalid, and copied into the
        /// matching property. AllValid is set true and the three nested objects are created up
        /// front, so a missing row just leaves its property at the value the constructor gives it.
        /// Nothing is written to the database here.
        /// </summary>
        public WcfServiceParameters GetServiceParameters()
        {
            WcfServiceParameters parameters = new WcfServiceParameters
            {
                AllValid = true,
                SmtpParams = new SmtpParameters(),
                DeviceServiceParams = new DeviceServiceLockoutParameters(),
                AuthenticationParams = new AuthenticationParameters()
            };


            List<WcfParameter> generics = GetListOfAll();
            
            foreach (WcfParameter serviceParam in generics)
            {
                ParameterNamesService pname;
                // Rows whose names are not enum members are skipped instead of failing the whole
                // read.
                if (Enum.TryParse(serviceParam.Name, out pname))
                {
                    WcfParameter parameter = ValidateSingleParameter(serviceParam, pname);

                    switch (pname)
                    {
                        case ParameterNamesService.MAINTENANCE_DATE_LOCKOUT:
                            parameters.MaintenanceDateLockout = parameter.ValueBoolean.GetValueOrDefault();
                            break;
                        case ParameterNamesService.AUTHENTICATION_MODE:
                            // Ignores the validated row and calls GetAuthenticationParams, which
                            // reads the AUTHENTICATION_MODE row again and also loads user domains
                            // when the mode is not OFF.
                            parameters.AuthenticationParams = GetAuthenticationParams();
                            break;
                        case ParameterNamesService.CARD_SCANNER_CONFIG:
                            // The check is repeated on the validated value, and any value that is
                            // not a defined CardScannerConfig falls back to USB instead of being
                            // cast.
                            if (Enum.IsDefined(typeof (CardScannerConfig), parameter.ValueLong))
                            {
                                parameters.CardScannerConfig = (CardScannerConfig) parameter.ValueLong.Value;
                            }
                            else
                            {
                                parameters.CardScannerConfig = CardScannerConfig.USB;
                            }
                            break;
                        case ParameterNamesService.DEVICE_BANNER:
                            // One DEVICE_BANNER row carries both the banner text and its font size
                            // in ValueLong; a null size reads as 28, the same size
                            // GetDefaultServiceParameter stores.
                            parameters.DeviceBanner = parameter.ValueText;
                            parameters.DeviceBannerFontSize = parameter.ValueLong.GetValueOrDefault(28);
                            break;
                        case ParameterNamesService.DEVICE_BATTERY_CONTROL_SHUTDOWN_DELAY:
                            parameters.DeviceBatteryControlShutdownDelaySeconds = parameter.ValueLong ?? WcfServiceParametersValidator.DEFAULT_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS;
                            break;
                        case ParameterNamesService.DEVICE_SERVICE_ACCESS:
                            parameters.DeviceServiceParams.Access = parameter.ValueText;
                            break;
                        case ParameterNamesService.DEVICE_SERVICE_LOCKOUT_ATTEMPTS:
                            // A null attempt count here, or a null duration in the next case,
                            // reads as 50.
                            parameters.DeviceServiceParams.AllowedAttempts = parameter.ValueLong.GetValueOrDefault(50);
                            break;
                        case ParameterNamesService.DEVICE_SERVICE_LOCKOUT_DURATION:
                            parameters.DeviceServiceParams.LockoutDuration = parameter.ValueLong.GetValueOrDefault(50);
                            break;
                        case ParameterNamesService.DEVICE_SERVICE_LOCKOUT_ENABLED:
                            parameters.DeviceServiceParams.Enabled = parameter.ValueBoolean.GetValueOrDefault();
                            break;
                        case ParameterNamesService.ISSUED_TOOLS_PAST_DUE_TIME_LENGTH:
                            parameters.IssuedToolsPastDueTimeLength = parameter.ValueLong.GetValueOrDefault();
                            break;
                        case ParameterNamesService.SMTP_FROM_EMAIL_ADDRESS:
                            parameters.SmtpParams.FromAddress = parameter.ValueText;
                            break;
                        case ParameterNamesService.SMTP_FROM_NAME:
                            parameters.SmtpParams.FromName = parameter.ValueText;
                            break;
                        case ParameterNamesService.SMTP_HOST_NAME:
                            // The SMTP_HOST_NAME row also stores the port in ValueLong and the SSL
                            // flag in ValueBoolean; a null port reads as 0 and a null flag as
                            // false.
                            parameters.SmtpParams.HostName = parameter.ValueText;
                            parameters.SmtpParams.HostPort = parameter.ValueLong.GetValueOrDefault();
                            parameters.SmtpParams.UseSsl = parameter.ValueBoolean.GetValueOrDefault();
                            break;
                        case ParameterNamesService.SMTP_PASSWORD:
                            // ignored: we do not want to send the password for security reasons
                            break;
                        case ParameterNamesService.SMTP_USER_NAME:
                            parameters.SmtpParams.UserName = parameter.ValueText;
                            break;
                        case ParameterNamesService.SYSTEM_FILE_UPDATE_DATE:
                            //successfully retrieved value, otherwise we wouldn't be here
                            parameters.SystemFileUpdateDate = parameter.ValueDateTime;
                            break;
                        case ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01:
                            parameters.UserDefinedFieldTitleTool01 = parameter.ValueText;
                            break;
                        case ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_02:
                            parameters.UserDefinedFieldTitleTool02 = parameter.ValueText;
                            break;
                        case ParameterNamesService.WEB_SERVICE_CALIBRATION_MAP_ID:
                            // Map ids stay nullable: a null ValueLong, which is also the default
                            // for all three, is passed on as null.
                            parameters.WebServiceCalibrationMapId = parameter.ValueLong;
                            break;
                        case ParameterNamesService.WEB_SERVICE_INSPECTION_MAP_ID:
                            parameters.WebServiceInspectionMapId = parameter.ValueLong;
                            break;
                        case ParameterNamesService.WEB_SERVICE_VERIFICATION_MAP_ID:
                            parameters.WebServiceVerificationMapId = parameter.ValueLong;
                            break;
                        case ParameterNamesService.TRACKING_BAGS_AUTO_CREATE:
                            parameters.TrackingBagsAutoCreate = parameter.ValueBoolean;
                            break;

                        case ParameterNamesService.TOOL_DISPLAY_FORMATTING_PRIMARY:
                            parameters.ToolDisplayFormattingPrimary = parameter.ValueText;
                            break;
                        case ParameterNamesService.TOOL_DISPLAY_FORMATTING_DETAILS:
                            parameters.ToolDisplayFormattingDetails = parameter.ValueText;
                            break;
                        case ParameterNamesService.BADGE_SCANNER_FORMAT:
                            // Like the authentication case, this reads its row again through
                            // GetBadgeScannerFormat instead of using the validated copy.
                            parameters.BadgeScannerFormat = GetBadgeScannerFormat();
                            break;
                        default:
                            // Reached when an enum member has no case here; the whole read then
                            // throws, so a new member needs a case in this switch.
                            throw new NotImplementedException($"Service parameter {pname} not implemented");
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// Writes a WcfServiceParameters back, one row per parameter. When AllValid is true every
        /// group is written; otherwise only groups whose properties are non-null, which lets a
        /// caller send a partial object. The SMTP password is written only when smtpPassword is
        /// passed, since the read side never returns it. Returns false if any base Update returned
        /// false; an invalid value instead throws ArgumentException out of UpdateSingleParameter,
        /// which stops the remaining writes and leaves rows already written in place.
        /// </summary>
        public bool UpdateServiceParameters(WcfServiceParameters parameters, string smtpPassword = null)
        {
            // begin with success == true. If any parameter fails to update, set success = false.
            bool success = true;
            // Cleared here so failures from earlier calls do not carry into this result;
            // UpdateSingleParameter sets it again for each failed Update.
            mUpdateFailed = false;

            //Authentication Mode
            if (parameters.AllValid || parameters.AuthenticationParams != null)
            {
                //Update the general param reference
                UpdateSingleParameter(ParameterNamesService.AUTHENTICATION_MODE, valueLong: (int) parameters.AuthenticationParams.Mode);

                if (parameters.AllValid || parameters.AuthenticationParams.UserDomains != null)
                {
                    // Under AllValid a null domain list is passed on as an empty array.
                    new UserDomainsDb(mDbConnection).UpdateToNewList(parameters.AuthenticationParams.UserDomains ?? new string[0]);
                }
            }
            //Card Scanner Config
            if (parameters.AllValid)
            {
                // Unlike most groups, the card scanner setting has no null test and is written
                // only when AllValid is true.
                UpdateSingleParameter(
                    ParameterNamesService.CARD_SCANNER_CONFIG,
                    valueLong: (int?) parameters.CardScannerConfig);
            }
            //Device Banner
            if (parameters.AllValid || parameters.DeviceBanner != null || parameters.DeviceBannerFontSize != null)
            {
                // Text and font size share one row, and UpdateSingleParameter rebuilds the whole
                // row, so sending only one of them stores the other as null.
                UpdateSingleParameter(
                    ParameterNamesService.DEVICE_BANNER,
                    valueText: parameters.DeviceBanner,
                    valueLong: parameters.DeviceBannerFontSize);
            }
            //Battery Control Shutdown Delay
            if (parameters.AllValid || parameters.DeviceBatteryControlShutdownDelaySeconds != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.DEVICE_BATTERY_CONTROL_SHUTDOWN_DELAY,
                    valueLong: parameters.DeviceBatteryControlShutdownDelaySeconds.Value);
            }
            //Service Lockout Details
            if (parameters.AllValid || parameters.DeviceServiceParams != null)
            {
                // The four lockout values are written as separate rows, all taken from the same
                // DeviceServiceParams object.
                UpdateSingleParameter(
                    ParameterNamesService.DEVICE_SERVICE_ACCESS,
                    valueText: parameters.DeviceServiceParams.Access);

                UpdateSingleParameter(
                    ParameterNamesService.DEVICE_SERVICE_LOCKOUT_ATTEMPTS,
                    valueLong: parameters.DeviceServiceParams.AllowedAttempts);

                UpdateSingleParameter(
                    ParameterNamesService.DEVICE_SERVICE_LOCKOUT_ENABLED,
                    valueBoolean: parameters.DeviceServiceParams.Enabled);

                UpdateSingleParameter(
                    ParameterNamesService.DEVICE_SERVICE_LOCKOUT_DURATION,
                    valueLong: parameters.DeviceServiceParams.LockoutDuration);
            }
            //Issued Tools Past Due Time Length
            if (parameters.AllValid || parameters.IssuedToolsPastDueTimeLength != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.ISSUED_TOOLS_PAST_DUE_TIME_LENGTH,
                    valueLong: parameters.IssuedToolsPastDueTimeLength);
            }
            //Maintenance Date Lockout
            if (parameters.AllValid || parameters.MaintenanceDateLockout != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.MAINTENANCE_DATE_LOCKOUT,
                    valueBoolean: parameters.MaintenanceDateLockout);
            }
            //SMTP
            if (parameters.AllValid || parameters.SmtpParams != null)
            {
                // Host name, port and SSL flag share the SMTP_HOST_NAME row and are sent together
                // for the same whole-row reason as the banner.
                UpdateSingleParameter(
                    ParameterNamesService.SMTP_HOST_NAME,
                    valueLong: parameters.SmtpParams.HostPort,
                    valueText: parameters.SmtpParams.HostName,
                    valueBoolean: parameters.SmtpParams.UseSsl);

                UpdateSingleParameter(
                    ParameterNamesService.SMTP_FROM_NAME,
                    valueText: parameters.SmtpParams.FromName);

                UpdateSingleParameter(
                    ParameterNamesService.SMTP_FROM_EMAIL_ADDRESS,
                    valueText: parameters.SmtpParams.FromAddress);


                // Under AllValid the user name is written even when null, which clears it; in a
                // partial update a null user name leaves the stored one alone.
                if (parameters.AllValid || parameters.SmtpParams.UserName != null)
                {
                    UpdateSingleParameter(
                        ParameterNamesService.SMTP_USER_NAME,
                        valueText: parameters.SmtpParams.UserName);
                }
                //SmtpPassword 
                if (smtpPassword != null)
                {
                    // This write sits inside the SMTP group, so passing smtpPassword while
                    // SmtpParams is null and AllValid is false writes nothing.
                    UpdateSingleParameter(
                        ParameterNamesService.SMTP_PASSWORD,
                        valueText: smtpPassword);
                }
            }

            //SystemFileUpdateDate
            if (parameters.AllValid || parameters.SystemFileUpdateDate != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.SYSTEM_FILE_UPDATE_DATE,
                    valueDateTime: parameters.SystemFileUpdateDate.Value);

            }
            //UserDefinedFieldTitleTool01
            if (parameters.AllValid || parameters.UserDefinedFieldTitleTool01 != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01,
                    valueText: parameters.UserDefinedFieldTitleTool01);
            }
            //UserDefinedFieldTitleTool02
            if (parameters.AllValid || parameters.UserDefinedFieldTitleTool02 != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_02,
                    valueText: parameters.UserDefinedFieldTitleTool02);
            }
            //Web Service Calibration MapId
            if (parameters.AllValid || parameters.WebServiceCalibrationMapId != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.WEB_SERVICE_CALIBRATION_MAP_ID,
                    valueLong: parameters.WebServiceCalibrationMapId);
            }
            //Web Service Inspection MapId
            if (parameters.AllValid || parameters.WebServiceInspectionMapId != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.WEB_SERVICE_INSPECTION_MAP_ID,
                    valueLong: parameters.WebServiceInspectionMapId);
            }
            //Web Service Verification MapId
            if (parameters.AllValid || parameters.WebServiceVerificationMapId != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.WEB_SERVICE_VERIFICATION_MAP_ID,
                    valueLong: parameters.WebServiceVerificationMapId);

            }
            //Tracking Bags auto create
            if (parameters.AllValid || parameters.TrackingBagsAutoCreate != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.TRACKING_BAGS_AUTO_CREATE,
                    valueBoolean: parameters.TrackingBagsAutoCreate);
            }

            //Tool Display Formatting Primary
            if (parameters.AllValid || parameters.ToolDisplayFormattingPrimary != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.TOOL_DISPLAY_FORMATTING_PRIMARY,
                    valueText: parameters.ToolDisplayFormattingPrimary);
            }
            //Tool Display Formatting Details
            if (parameters.AllValid || parameters.ToolDisplayFormattingDetails != null)
            {
                UpdateSingleParameter(
                    ParameterNamesService.TOOL_DISPLAY_FORMATTING_DETAILS,
                    valueText: parameters.ToolDisplayFormattingDetails);
            }

            //Modify Scanner Format
            if (parameters.AllValid || parameters.BadgeScannerFormat != null)
            {
                // An absent or inactive badge scanner format is stored as a row with every slot
                // null, which passes the both-or-neither check. An active one needs both the time
                // stamp and the flag set; if only one is set the check fails and
                // UpdateSingleParameter throws.
                if (!(parameters.BadgeScannerFormat?.Active ?? false))
                {
                    UpdateSingleParameter(
                        ParameterNamesService.BADGE_SCANNER_FORMAT);
                }
                else
                {
                    UpdateSingleParameter(
                        ParameterNamesService.BADGE_SCANNER_FORMAT,
                        valueDateTime: parameters.BadgeScannerFormat.ConfigFileTimeStamp,
                        valueBoolean: parameters.BadgeScannerFormat.UseStringFormatting);
                }
            }

            if (mUpdateFailed)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Builds the fallback row for a name: a WcfParameter with that name and only the slots
        /// this name uses filled in. Reads use it in memory and ValidateServiceParameters writes it
        /// to the database, so a changed default takes effect in both places. A default that failed
        /// IsValidServiceParameter would be written by ValidateServiceParameters and still be
        /// treated as invalid on every later read.
        /// </summary>
        private WcfParameter GetDefaultServiceParameter(ParameterNamesService serviceParameter)
        {
            var retVal = new WcfParameter(serviceParameter);

            switch (serviceParameter)
            {
                case ParameterNamesService.MAINTENANCE_DATE_LOCKOUT:
                    retVal.ValueBoolean = false;
                    break;
                case ParameterNamesService.AUTHENTICATION_MODE:
                    retVal.ValueLong = (int)AuthenticationMode.OFF;
                    break;
                case ParameterNamesService.CARD_SCANNER_CONFIG:
                    retVal.ValueLong = (int)0;
                    break;
                case ParameterNamesService.DEVICE_BANNER:
                    retVal.ValueText = null;
                    // 28 matches the fallback font size used in GetServiceParameters.
                    retVal.ValueLong = 28;
                    break;
                case ParameterNamesService.DEVICE_BATTERY_CONTROL_SHUTDOWN_DELAY:
                    retVal.ValueLong = 30;
                    break;
                case ParameterNamesService.DEVICE_SERVICE_ACCESS:
                    retVal.ValueText = null;
                    break;
                case ParameterNamesService.DEVICE_SERVICE_LOCKOUT_ATTEMPTS:
                    retVal.ValueLong = 30;
                    break;
                case ParameterNamesService.DEVICE_SERVICE_LOCKOUT_DURATION:
                    retVal.ValueLong = 5;
                    break;
                case ParameterNamesService.DEVICE_SERVICE_LOCKOUT_ENABLED:
                    retVal.ValueBoolean = false;
                    break;
                case ParameterNamesService.ISSUED_TOOLS_PAST_DUE_TIME_LENGTH:
                    retVal.ValueLong = 0;
                    break;
                case ParameterNamesService.SMTP_FROM_EMAIL_ADDRESS:
                    retVal.ValueText = string.Empty;
                    break;
                case ParameterNamesService.SMTP_FROM_NAME:
                    retVal.ValueText = string.Empty;
                    break;
                case ParameterNamesService.SMTP_HOST_NAME:
                    retVal.ValueText = string.Empty;
                    retVal.ValueLong = null;
                    retVal.ValueBoolean = false;
                    break;
                case ParameterNamesService.SMTP_PASSWORD:
                    retVal.ValueText = null;
                    break;
                case ParameterNamesService.SMTP_USER_NAME:
                    retVal.ValueText = null;
                    break;
                case ParameterNamesService.SYSTEM_FILE_UPDATE_DATE:
                    // A fixed non-null date, since validation of this name only requires
                    // ValueDateTime to be set.
                    retVal.ValueDateTime = new DateTime(2000, 1, 1);
                    break;
                case ParameterNamesService.TRACKING_BAGS_AUTO_CREATE:
                    // Automatic creation of tracking bags defaults to on.
                    retVal.ValueBoolean = true;
                    break;
                case ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01:
                    retVal.ValueText = null;
                    break;
                case ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_02:
                    retVal.ValueText = null;
                    break;
                case ParameterNamesService.WEB_SERVICE_CALIBRATION_MAP_ID:
                    retVal.ValueLong = null;
                    break;
                case ParameterNamesService.WEB_SERVICE_INSPECTION_MAP_ID:
                    retVal.ValueLong = null;
                    break;
                case ParameterNamesService.WEB_SERVICE_VERIFICATION_MAP_ID:
                    retVal.ValueLong = null;
                    break;
                case ParameterNamesService.TOOL_DISPLAY_FORMATTING_PRIMARY:
                    // These ToolDisplayFormatting defaults are also what GetToolDisplayFormatting
                    // returns when the stored text is null.
                    retVal.ValueText = ToolDisplayFormatting.GetPrimaryFormattingDefault();
                    break;
                case ParameterNamesService.TOOL_DISPLAY_FORMATTING_DETAILS:
                    retVal.ValueText = ToolDisplayFormatting.GetDetailsFormattingDefault();
                    break;
                case ParameterNamesService.BADGE_SCANNER_FORMAT:
                    // All slots null is the inactive badge scanner format, and it satisfies the
                    // both-or-neither rule in IsValidServiceParameter.
                    retVal.ValueText = null;
                    retVal.ValueLong = null;
                    retVal.ValueDateTime = null;
                    retVal.ValueBoolean = null;
                    break;
                default:
                    throw new NotImplementedException($"Value {serviceParameter} not implemented");
            }

            return retVal;
        }

        /// <summary>
        /// Decides whether a row is usable for a given name. A row whose Name differs from the enum
        /// name's text is invalid, so one row cannot pass under another name. Otherwise each name
        /// checks only the slots it uses: some need a non-null value, enum codes must be defined
        /// members, some ranges are left to the validator classes, and several text and map id
        /// parameters accept anything, including null.
        /// </summary>
        private bool IsValidServiceParameter(ParameterNamesService paramName, WcfParameter parameter)
        {
            bool retVal;
            if (paramName.ToString() != parameter.Name)
            {
                retVal = false;
            }
            else
            {
                // The validators' error details are discarded; only their boolean result is used.
                ValidationError error;
                switch (paramName)
                {
                    case ParameterNamesService.MAINTENANCE_DATE_LOCKOUT:
                        retVal = parameter.ValueBoolean != null;
                        break;
                    case ParameterNamesService.AUTHENTICATION_MODE:
                        // Example: a ValueLong that is not the integer of any AuthenticationMode
                        // member fails, and reads then fall back to OFF.
                        retVal = parameter.ValueLong != null && Enum.IsDefined(typeof(AuthenticationMode), parameter.ValueLong.Value);
                        break;
                    case ParameterNamesService.CARD_SCANNER_CONFIG:
                        retVal = parameter.ValueLong != null && Enum.IsDefined(typeof(CardScannerConfig), parameter.ValueLong.Value);
                        break;
                    case ParameterNamesService.DEVICE_BANNER:
                        retVal = WcfServiceParametersValidator.ValidateDeviceBannerFontSize(
                            parameter.ValueLong,
                            out error);
                        break;
                    case ParameterNamesService.DEVICE_BATTERY_CONTROL_SHUTDOWN_DELAY:
                        retVal = WcfServiceParametersValidator.ValidateDeviceBatteryControlShutdownDelay(
                            parameter.ValueLong,
                            out error);
                        break;
                    case ParameterNamesService.DEVICE_SERVICE_ACCESS:
                        retVal = true;
                        break;
                    case ParameterNamesService.DEVICE_SERVICE_LOCKOUT_ATTEMPTS:
                        retVal = DeviceServiceLockoutParametersValidator.ValidateDeviceServiceLockoutAttempts(
                            parameter.ValueLong,
                            out error);
                        break;
                    case ParameterNamesService.DEVICE_SERVICE_LOCKOUT_DURATION:
                        retVal = DeviceServiceLockoutParametersValidator.ValidateDeviceServiceLockoutDuration(
                            parameter.ValueLong,
                            out error);
                        break;
                    case ParameterNamesService.DEVICE_SERVICE_LOCKOUT_ENABLED:
                        retVal = parameter.ValueBoolean != null;
                        break;
                    case ParameterNamesService.ISSUED_TOOLS_PAST_DUE_TIME_LENGTH:
                        retVal = WcfServiceParametersValidator.ValidateIssuedToolsPastDueTimeLength(
                            parameter.ValueLong,
                            out error);
                        break;
                    case ParameterNamesService.SMTP_FROM_EMAIL_ADDRESS:
                    case ParameterNamesService.SMTP_FROM_NAME:
                    case ParameterNamesService.SMTP_HOST_NAME:
                    case ParameterNamesService.SMTP_PASSWORD:
                    case ParameterNamesService.SMTP_USER_NAME:
                        retVal = true;
                        break;
                    case ParameterNamesService.SYSTEM_FILE_UPDATE_DATE:
                        retVal = parameter.ValueDateTime != null;
                        break;
                    case ParameterNamesService.TRACKING_BAGS_AUTO_CREATE:
                        retVal = parameter.ValueBoolean != null;
                        break;
                    case ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01:
                        retVal = true;
                        break;
                    case ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_02:
                        retVal = true;
                        break;
                    case ParameterNamesService.WEB_SERVICE_CALIBRATION_MAP_ID:
                        retVal = true;
                        break;
                    case ParameterNamesService.WEB_SERVICE_INSPECTION_MAP_ID:
                        retVal = true;
                        break;
                    case ParameterNamesService.WEB_SERVICE_VERIFICATION_MAP_ID:
                        retVal = true;
                        break;
                    case ParameterNamesService.TOOL_DISPLAY_FORMATTING_PRIMARY:
                    case ParameterNamesService.TOOL_DISPLAY_FORMATTING_DETAILS:
                        // The formatting text is valid only when ToolDisplayFormatting.Validate
                        // reports no errors; both formatting names share this rule.
                        retVal = ToolDisplayFormatting.Validate(parameter.ValueText).Count == 0;
                        break;
                    case ParameterNamesService.BADGE_SCANNER_FORMAT:
                        // Both-or-neither: a time stamp with a null flag, or a flag with a null
                        // time stamp, fails. Example: ValueDateTime set and ValueBoolean null
                        // gives false, so reads fall back to the all-null inactive default.
                        retVal = (parameter.ValueDateTime != null && parameter.ValueBoolean != null) || (parameter.ValueDateTime == null && parameter.ValueBoolean == null);
                        break;
                    default:
                        throw new NotImplementedException(string.Format("Service parameter {0} not implemented", paramName));

                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads the AUTHENTICATION_MODE row directly, without IsValidServiceParameter, and applies
        /// its own fallback: an undefined mode is logged as an error and replaced by OFF. User
        /// domains are loaded from UserDomainsDb only when the resulting mode is not OFF; otherwise
        /// UserDomains stays as the new AuthenticationParameters has it.
        /// </summary>
        public AuthenticationParameters GetAuthenticationParams()
        {
            var retVal = new AuthenticationParameters();

            WcfParameter param = GetByName(ParameterNamesService.AUTHENTICATION_MODE.ToString());

            if (Enum.IsDefined(typeof(AuthenticationMode), param.ValueLong))
            {
                retVal.Mode = (AuthenticationMode)param.ValueLong.Value;
            }
            else
            {
                Log.Write(Log.Type.Error, $"Param value {param.ValueLong} is not a valid authentication mode, using default instead");
                retVal.Mode = AuthenticationMode.OFF;
            }

            if (retVal.Mode != AuthenticationMode.OFF)
            {
                var dbDomains = new UserDomainsDb(mDbConnection);
                retVal.UserDomains = dbDomains.GetListOfAll().ToArray();
            }

            return retVal;
        }

        /// <summary>
        /// Passes the row's time stamp and flag straight to WcfBadgeScannerFormat without the
        /// both-or-neither check.
        /// </summary>
        public WcfBadgeScannerFormat GetBadgeScannerFormat()
        {
            var parameter = GetByName(ParameterNamesService.BADGE_SCANNER_FORMAT.ToString());

            return new WcfBadgeScannerFormat(parameter.ValueDateTime, parameter.ValueBoolean);
        }

        /// <summary>
        /// Index 0 holds the tool 01 title and index 1 the tool 02 title; an entry is null when
        /// GetByName returns null or the row's text is null.
        /// </summary>
        public string[] GetUserDefinedFieldTitles()
        {
            return new[]
            {
                GetByName(ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01.ToString())?.ValueText,
                GetByName(ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_02.ToString())?.ValueText
            };
        }

        /// <summary>
        /// A null row or null text falls back to the same ToolDisplayFormatting defaults that
        /// GetDefaultServiceParameter uses; stored text is returned without running Validate.
        /// </summary>
        public (string primary, string details) GetToolDisplayFormatting()
        {
            return (
                GetByName(ParameterNamesService.TOOL_DISPLAY_FORMATTING_PRIMARY.ToString())?.ValueText ??
                ToolDisplayFormatting.GetPrimaryFormattingDefault(),
                GetByName(ParameterNamesService.TOOL_DISPLAY_FORMATTING_DETAILS.ToString())?.ValueText ??
                ToolDisplayFormatting.GetDetailsFormattingDefault());
        }

        /// <summary>
        /// Returns the stored ValueLong, or 0 when the row or its value is null, which is also this
        /// name's default.
        /// </summary>
        public int GetIssuedToolPastDueMinutes()
        {
            return GetByName(ParameterNamesService.ISSUED_TOOLS_PAST_DUE_TIME_LENGTH.ToString())?.ValueLong ?? 0;
        }

        /// <summary>
        /// Builds the whole row from the arguments, so any argument left out is stored as null
        /// rather than kept. A failed Update is recorded for UpdateServiceParameters. An invalid value is logged and then
        /// thrown as ArgumentException, and nothing is written for it.
        /// </summary>
        public void UpdateSingleParameter(ParameterNamesService paramName, string valueText = null, DateTime? valueDateTime = null,
            int? valueLong = null, double? valueDouble = null, bool? valueBoolean = null)
        {
            var data = new WcfParameter(paramName, valueText, valueDateTime, valueLong, valueDouble, valueBoolean);
            // Uses the same rules as the read path, so a value accepted here is not swapped for
            // its default when read back through GetServiceParameters.
            if (IsValidServiceParameter(paramName, data))
            {
                if (!Update(data))
                {
                    mUpdateFailed = true;
                }
            }
            else
            {
                Log.Write(Log.Type.Error, string.Format("{0}: {1}", paramName, data.LogInfo()));   
                throw new ArgumentException("Invalid service parameter");
            }
        }
    }
}
