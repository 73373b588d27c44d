namespace Common.Constants
{
    /// <summary>
    /// Table and column names that SQL text is built from; they match DatabaseSchema.
    /// </summary>
    public static class DatabaseStrings
    {
        public const string KeyColumn_Id = "ID";
        public const string KeyColumn_Name = "Name";

        public const string TableName_Profiles = "Profiles";
        public const string TableName_ProfilesGranting = "ProfilesGranting";
        public const string GrantingProfileId = "GrantingProfileId";
        public const string TargetProfileId = "TargetProfileId";

        /// <summary>
        /// Temporary table name without the engine's temporary-table prefix.
        /// </summary>
        public const string TempProfilesGrantingName = "TempProfilesGranting";

        public const string TableName_Reports = "Reports";
        public const string Description = "Description";
        public const string ReportType = "ReportType";
        public const string Owner = "Owner";
        public const string Data = "Data";

        public const string TableName_Rois = "ROIs";
        public const string Roi_X = "X";
        public const string Roi_Y = "Y";
        public const string Roi_Width = "Width";
        public const string Roi_Height = "Height";
    }
}
