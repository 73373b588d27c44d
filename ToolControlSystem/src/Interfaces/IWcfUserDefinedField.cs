namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A user defined field value carried by a Wcf object.
    /// </summary>
    public interface IWcfUserDefinedField
    {
    }
}
