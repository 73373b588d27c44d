using ToolControlSystem.Enums;

namespace Database.Constants
{
    /// <summary>
    /// Ids of shipped status types that code looks for (see StatusTypeDefaults: the id is the
    /// ToolStatuses value).
    /// </summary>
    public enum StatusTypeIds
    {
        Lost = (int)ToolStatuses.Lost
    }
}
