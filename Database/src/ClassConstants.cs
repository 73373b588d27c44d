namespace Database
{
    /// <summary>
    /// Text shared by the update managers' log output.
    /// </summary>
    public static class ClassConstants
    {
        /// <summary>
        /// Logged in place of an update or previous item that is not there.
        /// </summary>
        public const string EmptyItem = "(Empty)";
    }
}
