namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// An object shown on screen by its name and picked by its Id.
    /// </summary>
    public interface IScreenObject : I_IdObject
    {
        string DisplayName { get; }
    }
}
