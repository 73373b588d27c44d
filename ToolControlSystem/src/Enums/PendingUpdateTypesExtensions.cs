/*
 * Classifies update kinds with two flag checks: one picks out the five remote-request variants,
 * the other returns true only for Parameters. The two range constants sit alongside them.
 */
namespace ToolControlSystem.Enums
{
    public static class PendingUpdateTypesExtensions
    {
        public const int MIN_REMOTE_TYPE = 16384;

        public const int MAX_REMOTE_TYPE = 16448;

        /// <summary>
        /// Membership is decided by listing enum members by name, not by numeric range, so a new
        /// remote variant must be added here explicitly.
        /// </summary>
        public static bool IsRemoteRequestType(this PendingUpdateTypes type) =>
            type is PendingUpdateTypes.IssuedToolLocationRemote or
                PendingUpdateTypes.IssuedToolEmployeeRemote or
                PendingUpdateTypes.ToolStatusSetRemote or
                PendingUpdateTypes.ToolStatusClearRemote or
                PendingUpdateTypes.IssuedToolLocationClearRemote;

        public static bool SendToDeviceWithoutLocalDb(this PendingUpdateTypes type) => 
            type == PendingUpdateTypes.Parameters;
    }
}
