namespace ToolControlSystem.Enums
{
    public enum PocketTrainingTypes
    {
    }
}
