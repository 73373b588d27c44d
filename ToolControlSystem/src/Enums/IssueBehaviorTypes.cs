namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Issue records carry the issue behavior of their master tool; a normal issue is a durable one.
    /// </summary>
    public static class IssueBehaviorTypes
    {
        public const IssueBehavior Normal = IssueBehavior.Durable;
    }
}
