namespace ToolControlSystem.Enums
{
    /// <summary>
    /// What already holds a tag: the owners a WcfTag names.
    /// </summary>
    public enum TagCollisionTypes
    {
        None,
        Tool,
        Location,
        MasterTool,
        TrackingBag
    }
}
