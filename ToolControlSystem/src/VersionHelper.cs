namespace ToolControlSystem
{
    /// <summary>
    /// The software version written at the head of every log.
    /// </summary>
    public static class VersionHelper
    {
        public const string VersionString = "9.18.1.0403";
    }
}
