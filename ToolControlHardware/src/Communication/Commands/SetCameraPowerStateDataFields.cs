namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// SetCameraPowerState payload: byte 0 the mode, byte 1 the camera number (255 for all).
    /// </summary>
    public static class SetCameraPowerStateDataFields
    {
        public enum SetCameraPowerStateMode
        {
            Off = 0,
            On = 1,
            Sleep = 2
        }
    }
}
