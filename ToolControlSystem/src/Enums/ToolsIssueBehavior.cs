namespace ToolControlSystem.Enums
{
    /// <summary>
    /// The issue behavior stored with an issue record (IssuedTools.IssueBehavior). A durable tool is
    /// issued to one employee only.
    /// </summary>
    public static class ToolsIssueBehavior
    {
        public const IssueBehavior IssuedExclusively = IssueBehavior.Durable;
    }
}
