/*
 * Holds every setting of one location, transferred as WCF data members or by the BinaryFormatter,
 * and written to logs through LogInfo. Extra options are kept as JSON text in OptionsSerialized
 * and parsed lazily into a ConfigOptions through Options. That parsed object is cached in a field
 * that neither serializer carries. GetDefault supplies the values used when no row exists, and two
 * static helpers convert between a day and time and the single minute count stored in
 * RebootDayTimeMinutes.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The settings of a location (a row of the Configs table). A location without its own row
    /// takes the one of its nearest ancestor. Delete asks for the location's own row to be removed.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfConfig : ILoggable
    {
        /// <summary>
        /// Cache for Options; it is [NonSerialized] and not a DataMember, so a received object
        /// starts with null here and parses OptionsSerialized again on first access.
        /// </summary>
        [NonSerialized]
        private ConfigOptions mOptions;

        /// <summary>
        /// The location these settings belong to; it is written first in LogInfo, even for a delete
        /// request.
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public int LocationId { get; set; }

        /// <summary>
        /// When true, LogInfo stops after LocationId and Delete and logs none of the settings.
        /// </summary>
        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public bool Delete { get; set; }

        /// <summary>
        /// JSON of ConfigOptions; set it before the first read of Options, because the parsed
        /// object is kept after that and is not rebuilt.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        [ExcludeFromStringCleanup]
        public string OptionsSerialized { get; set; }

        /// <summary>
        /// Nullable foreign key; GetDefault leaves it null.
        /// </summary>
        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? LocalFileServerId { get; set; }

        [DataMember]
        public bool ArchiveImageOpenSaved { get; set; }

        [DataMember]
        public bool ArchiveImageCloseSaved { get; set; }

        [DataMember]
        public bool ReturnOthersToolPrompt { get; set; }

        [DataMember]
        public int InactivityTimeoutSeconds { get; set; }

        [DataMember]
        public int KeylessEntryInactivityTimeoutSeconds { get; set; }

        [DataMember]
        public int DrawerOpenTimeoutSeconds { get; set; }

        /// <summary>
        /// GetDefault gives 300 seconds, which is 5 minutes.
        /// </summary>
        [DataMember]
        public int CribSessionTimeoutSeconds { get; set; }

        /// <summary>
        /// GetDefault gives 600 seconds, which is 10 minutes.
        /// </summary>
        [DataMember]
        public int AdminSessionTimeoutSeconds { get; set; }

        [DataMember]
        public int PortalSessionTimeoutSeconds { get; set; }

        [DataMember]
        public bool LockAtDrawerOpenTimeout { get; set; }

        [DataMember]
        public bool CompleteDrawerOpenForce { get; set; }

        [DataMember]
        public Languages Language { get; set; }

        [DataMember]
        public bool WorkOrderEntryEnabled { get; set; }

        [DataMember]
        public bool VerifyRequires2ndBadge { get; set; }

        [DataMember]
        public int ArchiveImageQuality { get; set; }

        [DataMember]
        public int LogOutAlertWarning { get; set; }

        [DataMember]
        public AudioAlertLevel AudioAlertLevel { get; set; }

        [DataMember]
        public bool RequireEmployeeSignature { get; set; }

        [DataMember]
        public IssuedToolLockOutMode IssuedToolLockOut { get; set; }

        [DataMember]
        public bool CompleteCribSessionOnBadgeScan { get; set; }

        [DataMember]
        public bool RequireKitLocationInspection { get; set; }

        [DataMember]
        public WorkLocationPromptOptions WorkLocationPromptOptions { get; set; }

        [DataMember]
        public bool ToolCribNoAttendantSessions { get; set; }

        [DataMember]
        public bool LockerHubAllowMultiSelectReturn { get; set; }

        [DataMember]
        public ToolScanActionOptions ToolScanActions { get; set; }

        [DataMember]
        public ToolConfirmOptions ToolConfirms { get; set; }

        /// <summary>
        /// Minutes after midnight of the daily reboot; null for none.
        /// </summary>
        [IsDbNullable]
        [DataMember]
        public int? RebootDayTimeMinutes { get; set; }

        [DataMember]
        public WorkOrderUiOptions WorkOrderUiOption { get; set; }

        [DataMember]
        public bool ZoomIdEnabled { get; set; }

        [DataMember]
        public TambourImageModes TambourImage { get; set; }

        /// <summary>
        /// OptionsSerialized parsed once; null when there are no options.
        /// </summary>
        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public ConfigOptions Options
        {
            // The first access with non-blank text parses it, and later accesses return the kept
            // object.
            get
            {
                // Null, empty or whitespace-only text leaves mOptions null, so this check repeats
                // on each access and the property returns null; malformed JSON makes Json.NET
                // throw here.
                if (mOptions == null && !string.IsNullOrWhiteSpace(OptionsSerialized))
                {
                    // Keys follow the JsonProperty names of ConfigOptions, for example "EBS" for
                    // the excluded scan sources; Json.NET's default settings ignore keys it does
                    // not know.
                    mOptions = JsonConvert.DeserializeObject<ConfigOptions>(OptionsSerialized);
                }
                return mOptions;
            }
        }

        /// <summary>
        /// The settings a location has when none are stored for it or its ancestors.
        /// </summary>
        public static WcfConfig GetDefault(int locationId)
        {
            // Every property not listed keeps its C# default: false for the flags, Delete
            // included; 0 for DrawerOpenTimeoutSeconds, LogOutAlertWarning and the other ints;
            // null for LocalFileServerId, RebootDayTimeMinutes and OptionsSerialized; and value 0
            // for each other enum.
            return new WcfConfig
            {
                LocationId = locationId,
                InactivityTimeoutSeconds = 60,
                KeylessEntryInactivityTimeoutSeconds = 60,
                CribSessionTimeoutSeconds = 300,
                AdminSessionTimeoutSeconds = 600,
                PortalSessionTimeoutSeconds = 60,
                Language = Languages.English,
                ArchiveImageQuality = 50,
                AudioAlertLevel = AudioAlertLevel.On,
            };
        }

        /// <summary>
        /// 1440 minutes; both reboot helpers use it as the length of one day.
        /// </summary>
        private const int MINUTES_PER_DAY = 24 * 60;

        /// <summary>
        /// Minutes into the week (Sunday 00:00 is 0), the scale of RebootDayTimeMinutes.
        /// Seconds are dropped.
        /// </summary>
        public static int RebootDayTimeToMinutes(int dayOfWeek, TimeSpan timeOfDay)
        {
            // Example: dayOfWeek 2 at 03:30:45 gives 2 × 1440 + 210 = 3090, with the 0.75 minute
            // cut off by the int cast; days 0 to 6 give values from 0 to 10079.
            return dayOfWeek * MINUTES_PER_DAY + (int)timeOfDay.TotalMinutes;
        }

        /// <summary>
        /// Splits minutes into the week into the day of week (0 Sunday) and the time of day; no
        /// day for null.
        /// </summary>
        public static (int? dayOfWeek, TimeSpan timeOfDay) RebootMinutesToDayTime(int? rebootDayTimeMinutes)
        {
            // Null means no reboot time is stored; callers should test the returned day for null
            // rather than use the zero TimeSpan.
            if (rebootDayTimeMinutes == null)
            {
                return (null, TimeSpan.Zero);
            }
            // Example: 3090 gives day 3090 / 1440 = 2 and 3090 % 1440 = 210 minutes, which is
            // 03:30. Because seconds are dropped, this undoes RebootDayTimeToMinutes only to the
            // minute.
            return (rebootDayTimeMinutes.Value / MINUTES_PER_DAY, TimeSpan.FromMinutes(rebootDayTimeMinutes.Value % MINUTES_PER_DAY));
        }

        /// <summary>
        /// Builds semicolon-separated name = value pairs. Options is not written separately, since
        /// OptionsSerialized, which it is parsed from, is logged raw.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(LocationId)} = {LocationId}; ");
            if (Delete)
            {
                sb.Append($"{nameof(Delete)} = {Delete}; ");
                return sb.ToString();
            }
            sb.Append("OptionsSerialized = " + OptionsSerialized + "; ");
            sb.Append($"{nameof(LocalFileServerId)} = {LocalFileServerId}; ");
            sb.Append($"{nameof(ArchiveImageOpenSaved)} = {ArchiveImageOpenSaved}; ");
            sb.Append($"{nameof(ArchiveImageCloseSaved)} = {ArchiveImageCloseSaved}; ");
            sb.Append($"{nameof(ReturnOthersToolPrompt)} = {ReturnOthersToolPrompt}; ");
            sb.Append($"{nameof(InactivityTimeoutSeconds)} = {InactivityTimeoutSeconds}; ");
            sb.Append($"{nameof(KeylessEntryInactivityTimeoutSeconds)} = {KeylessEntryInactivityTimeoutSeconds}; ");
            sb.Append($"{nameof(DrawerOpenTimeoutSeconds)} = {DrawerOpenTimeoutSeconds}; ");
            sb.Append($"{nameof(CribSessionTimeoutSeconds)} = {CribSessionTimeoutSeconds}; ");
            sb.Append($"{nameof(AdminSessionTimeoutSeconds)} = {AdminSessionTimeoutSeconds}; ");
            sb.Append($"{nameof(PortalSessionTimeoutSeconds)} = {PortalSessionTimeoutSeconds}; ");
            sb.Append($"{nameof(LockAtDrawerOpenTimeout)} = {LockAtDrawerOpenTimeout}; ");
            sb.Append($"{nameof(CompleteDrawerOpenForce)} = {CompleteDrawerOpenForce}; ");
            sb.Append($"{nameof(Language)} = {Language}; ");
            sb.Append($"{nameof(WorkOrderEntryEnabled)} = {WorkOrderEntryEnabled}; ");
            sb.Append($"{nameof(VerifyRequires2ndBadge)} = {VerifyRequires2ndBadge}; ");
            sb.Append($"{nameof(ArchiveImageQuality)} = {ArchiveImageQuality}; ");
            sb.Append($"{nameof(LogOutAlertWarning)} = {LogOutAlertWarning}; ");
            sb.Append($"{nameof(AudioAlertLevel)} = {AudioAlertLevel}; ");
            sb.Append($"{nameof(RequireEmployeeSignature)} = {RequireEmployeeSignature}; ");
            sb.Append($"{nameof(IssuedToolLockOut)} = {IssuedToolLockOut}; ");
            sb.Append($"{nameof(CompleteCribSessionOnBadgeScan)} = {CompleteCribSessionOnBadgeScan}; ");
            sb.Append($"{nameof(RequireKitLocationInspection)} = {RequireKitLocationInspection}; ");
            sb.Append($"{nameof(WorkLocationPromptOptions)} = {WorkLocationPromptOptions}; ");
            sb.Append($"{nameof(ToolCribNoAttendantSessions)} = {ToolCribNoAttendantSessions}; ");
            sb.Append($"{nameof(LockerHubAllowMultiSelectReturn)} = {LockerHubAllowMultiSelectReturn}; ");
            sb.Append($"{nameof(ToolScanActions)} = {ToolScanActions}; ");
            sb.Append($"{nameof(ToolConfirms)} = {ToolConfirms}; ");
            // Logged as the raw minute count, not as a day and time.
            sb.Append($"{nameof(RebootDayTimeMinutes)} = {RebootDayTimeMinutes}; ");
            sb.Append($"{nameof(WorkOrderUiOption)} = {WorkOrderUiOption}; ");
            sb.Append($"{nameof(ZoomIdEnabled)} = {ZoomIdEnabled}; ");
            sb.Append($"{nameof(TambourImage)} = {TambourImage}; ");
            return sb.ToString();
        }
    }
}
