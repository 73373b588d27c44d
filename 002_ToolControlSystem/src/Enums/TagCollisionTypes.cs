namespace ToolControlSystem.Enums
{
    public enum TagCollisionTypes
    {
    }
}
