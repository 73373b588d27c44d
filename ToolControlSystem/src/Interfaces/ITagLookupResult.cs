namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// What a tag can belong to: a tracking bag or a tool (see IDropOffDeviceService.TagLookup).
    /// </summary>
    public interface ITagLookupResult
    {
    }
}
