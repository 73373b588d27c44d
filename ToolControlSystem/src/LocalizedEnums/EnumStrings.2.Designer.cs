namespace ToolControlSystem.LocalizedEnums {
    public partial class EnumStrings {
        
        public static string HotLinkTargetTypes_EmployeesTab {
            get {
                return ResourceManager.GetString("HotLinkTargetTypes_EmployeesTab", resourceCulture);
            }
        }
        
        public static string HotLinkTargetTypes_LocationsTab {
            get {
                return ResourceManager.GetString("HotLinkTargetTypes_LocationsTab", resourceCulture);
            }
        }
        
        public static string HotLinkTargetTypes_ToolsTab {
            get {
                return ResourceManager.GetString("HotLinkTargetTypes_ToolsTab", resourceCulture);
            }
        }
        
        public static string LogActions_ConfirmToolInfoDeclined {
            get {
                return ResourceManager.GetString("LogActions_ConfirmToolInfoDeclined", resourceCulture);
            }
        }
        
        public static string LogActions_ConfirmToolScanDeclined {
            get {
                return ResourceManager.GetString("LogActions_ConfirmToolScanDeclined", resourceCulture);
            }
        }
        
        public static string LogActions_OtherUserToolReturnDeclined {
            get {
                return ResourceManager.GetString("LogActions_OtherUserToolReturnDeclined", resourceCulture);
            }
        }
        
        public static string ScheduledReportDateTypes_DayOfMonth {
            get {
                return ResourceManager.GetString("ScheduledReportDateTypes_DayOfMonth", resourceCulture);
            }
        }
        
        public static string ScheduledReportDateTypes_LastDayOfMonth {
            get {
                return ResourceManager.GetString("ScheduledReportDateTypes_LastDayOfMonth", resourceCulture);
            }
        }
        
        public static string SoundFiles_AccessDenied {
            get {
                return ResourceManager.GetString("SoundFiles_AccessDenied", resourceCulture);
            }
        }
        
        public static string SoundFiles_ScanBadgeOfPrimaryAuditor {
            get {
                return ResourceManager.GetString("SoundFiles_ScanBadgeOfPrimaryAuditor", resourceCulture);
            }
        }
        
        public static string ToolStatuses_NotIssued {
            get {
                return ResourceManager.GetString("ToolStatuses_NotIssued", resourceCulture);
            }
        }
        
        public static string ToolStatuses_NotReceived {
            get {
                return ResourceManager.GetString("ToolStatuses_NotReceived", resourceCulture);
            }
        }
        
        public static string ToolStatuses_NotReturned {
            get {
                return ResourceManager.GetString("ToolStatuses_NotReturned", resourceCulture);
            }
        }
        
        public static string ToolStatuses_OutForMaintenance {
            get {
                return ResourceManager.GetString("ToolStatuses_OutForMaintenance", resourceCulture);
            }
        }
        
        public static string ToolStatuses_OutForReplaceOrRepair {
            get {
                return ResourceManager.GetString("ToolStatuses_OutForReplaceOrRepair", resourceCulture);
            }
        }
        
        public static string ToolStatuses_RepairRequested {
            get {
                return ResourceManager.GetString("ToolStatuses_RepairRequested", resourceCulture);
            }
        }
        
        public static string ToolStatuses_ReplacementRequested {
            get {
                return ResourceManager.GetString("ToolStatuses_ReplacementRequested", resourceCulture);
            }
        }
        
        public static string ToolStatuses_RestockBagTagDrawer {
            get {
                return ResourceManager.GetString("ToolStatuses_RestockBagTagDrawer", resourceCulture);
            }
        }
        
        public static string ToolStatuses_ToolQuantityLow {
            get {
                return ResourceManager.GetString("ToolStatuses_ToolQuantityLow", resourceCulture);
            }
        }
        
        public static string ToolStatuses_UnlockedWithKey {
            get {
                return ResourceManager.GetString("ToolStatuses_UnlockedWithKey", resourceCulture);
            }
        }
        
        public static string ToolStatuses_WaitingForCourier {
            get {
                return ResourceManager.GetString("ToolStatuses_WaitingForCourier", resourceCulture);
            }
        }
        
        public static string ToolStatuses_WaitingForEmployee {
            get {
                return ResourceManager.GetString("ToolStatuses_WaitingForEmployee", resourceCulture);
            }
        }
        
        public static string ToolStatuses_WrongTool {
            get {
                return ResourceManager.GetString("ToolStatuses_WrongTool", resourceCulture);
            }
        }
        
        public static string UserDefinedFieldDataTypes_Boolean {
            get {
                return ResourceManager.GetString("UserDefinedFieldDataTypes_Boolean", resourceCulture);
            }
        }
        
        public static string UserDefinedFieldDataTypes_Date {
            get {
                return ResourceManager.GetString("UserDefinedFieldDataTypes_Date", resourceCulture);
            }
        }
        
        public static string UserDefinedFieldDataTypes_Decimal {
            get {
                return ResourceManager.GetString("UserDefinedFieldDataTypes_Decimal", resourceCulture);
            }
        }
        
        public static string UserDefinedFieldDataTypes_Integer {
            get {
                return ResourceManager.GetString("UserDefinedFieldDataTypes_Integer", resourceCulture);
            }
        }
        
        public static string UserDefinedFieldDataTypes_Text {
            get {
                return ResourceManager.GetString("UserDefinedFieldDataTypes_Text", resourceCulture);
            }
        }
        
        public static string UserScanSources_BadgeReaderSecondary {
            get {
                return ResourceManager.GetString("UserScanSources_BadgeReaderSecondary", resourceCulture);
            }
        }
        
        public static string UserScanSources_Keyboard {
            get {
                return ResourceManager.GetString("UserScanSources_Keyboard", resourceCulture);
            }
        }
        
        public static string UserScanSources_RfIdeasBadgeReader {
            get {
                return ResourceManager.GetString("UserScanSources_RfIdeasBadgeReader", resourceCulture);
            }
        }
        
        public static string UserScanSources_Zebra {
            get {
                return ResourceManager.GetString("UserScanSources_Zebra", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_BadgesCannotMatch {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_BadgesCannotMatch", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_CannotBeNegative {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_CannotBeNegative", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_ChangeProhibited {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_ChangeProhibited", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_CustomTextNotIdentical {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_CustomTextNotIdentical", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_DomainNotApproved {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_DomainNotApproved", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_ExceedsMaxLength {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_ExceedsMaxLength", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_FieldCannotBeBlank {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_FieldCannotBeBlank", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_InUse {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_InUse", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_Invalid {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_Invalid", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_ItemHasActiveAssociations {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_ItemHasActiveAssociations", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_ItemLimitExceeded {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_ItemLimitExceeded", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_LessThanMinLength {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_LessThanMinLength", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_MustBeIntegerValue {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_MustBeIntegerValue", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_NotFound {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_NotFound", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_NotLicensed {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_NotLicensed", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_NotOnAllowedList {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_NotOnAllowedList", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_NotUnique {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_NotUnique", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_OutOfSync {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_OutOfSync", resourceCulture);
            }
        }
        
        public static string ValidationErrorTypes_UserNotAuthorized {
            get {
                return ResourceManager.GetString("ValidationErrorTypes_UserNotAuthorized", resourceCulture);
            }
        }
        
        public static string WorkLocationPromptOptions_AlwaysPrompt {
            get {
                return ResourceManager.GetString("WorkLocationPromptOptions_AlwaysPrompt", resourceCulture);
            }
        }
        
        public static string WorkLocationPromptOptions_AlwaysPromptLocalOnly {
            get {
                return ResourceManager.GetString("WorkLocationPromptOptions_AlwaysPromptLocalOnly", resourceCulture);
            }
        }
        
        public static string WorkLocationPromptOptions_NeverPrompt {
            get {
                return ResourceManager.GetString("WorkLocationPromptOptions_NeverPrompt", resourceCulture);
            }
        }
        
        public static string WorkLocationPromptOptions_WhenAssigned {
            get {
                return ResourceManager.GetString("WorkLocationPromptOptions_WhenAssigned", resourceCulture);
            }
        }
        
        public static string WorkLocationPromptOptions_WhenAssignedLocalOnly {
            get {
                return ResourceManager.GetString("WorkLocationPromptOptions_WhenAssignedLocalOnly", resourceCulture);
            }
        }
        
        public static string WorkOrderUiOptions_ScanProgressBar {
            get {
                return ResourceManager.GetString("WorkOrderUiOptions_ScanProgressBar", resourceCulture);
            }
        }
        
        public static string WorkOrderUiOptions_TouchScreen10Key {
            get {
                return ResourceManager.GetString("WorkOrderUiOptions_TouchScreen10Key", resourceCulture);
            }
        }
        
        public static string WorkOrderUiOptions_TouchScreenFull {
            get {
                return ResourceManager.GetString("WorkOrderUiOptions_TouchScreenFull", resourceCulture);
            }
        }
    }
}
