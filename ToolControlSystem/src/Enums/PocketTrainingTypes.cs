namespace ToolControlSystem.Enums
{
    /// <summary>
    /// A pocket signature comes from training the whole drawer or the single pocket.
    /// </summary>
    public enum PocketTrainingTypes
    {
        Full,
        Individual
    }
}
