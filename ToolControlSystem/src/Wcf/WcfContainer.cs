using System.Reflection;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Values shared by the data contracts.
    /// </summary>
    public static class WcfContainer
    {
        /// <summary>
        /// The id of an object that is not stored yet; the database assigns the real one.
        /// </summary>
        public const int UndefinedId = -1;

        /// <summary>
        /// Version of the running program.
        /// </summary>
        public static string CurrentProgVersion => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
    }
}
