namespace ToolControlService.UpdateManagers
{
    /// <summary>
    /// An update applied on a plain connection, outside the service updaters.
    /// </summary>
    public interface IUpdateManager
    {
        string GetUpdateInfo();

        string GetPreviousInfo();
    }
}
