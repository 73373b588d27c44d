namespace ToolControlSystem.Enums
{
    /// <summary>
    /// The standard reports; custom reports are stored with the type they build on.
    /// </summary>
    public enum ReportTypes
    {
        ToolActivity
    }
}
