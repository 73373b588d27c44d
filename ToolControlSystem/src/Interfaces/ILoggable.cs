namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// An object that can describe itself in one string for the log.
    /// </summary>
    public interface ILoggable
    {
        string LogInfo();
    }
}
