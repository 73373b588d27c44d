namespace ToolControlSystem.Enums
{
    /// <summary>
    /// A mode with both flags counts as before, since the before check runs first.
    /// </summary>
    public static class TambourImageModesExtensions
    {
        public static bool IsBefore(this TambourImageModes mode) => (mode & TambourImageModes.BeforeSingle) != 0;

        public static bool IsAfter(this TambourImageModes mode) => (mode & TambourImageModes.AfterSingle) != 0;
    }
}
