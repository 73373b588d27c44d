namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A screen manager that shows one details screen at a time, picked from a list.
    /// </summary>
    public interface IBasicScreenNavigation
    {
    }
}
