namespace ToolControlSystem.Enums
{
    public enum ReportTypes
    {
    }
}
