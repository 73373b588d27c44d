using ToolControlSystem.LocalizedText;

namespace ToolControlReports
{
    /// <summary>
    /// One column of a report: Name is the data field, NotForDisplay marks columns only used by the
    /// program (hot links) and ReportHideColumn the columns the layout hides.
    /// </summary>
    public class ReportHeader
    {
        public ReportHeader(string name, string displayName = null)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }

        public string DisplayName { get; }

        public bool NotForDisplay { get; set; }

        public bool ReportHideColumn { get; set; }

        public string GetLocalizedName()
        {
            return DisplayName ?? GUIStrings.ResourceManager.GetString(Name) ?? Name;
        }
    }
}
