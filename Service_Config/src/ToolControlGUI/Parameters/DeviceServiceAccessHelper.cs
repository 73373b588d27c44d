using ToolControlSystem;

namespace ToolControlGUI.Parameters
{
    /// <summary>
    /// The device service access code is stored as a new random salt and the code's salted hash,
    /// joined by a colon.
    /// </summary>
    public static class DeviceServiceAccessHelper
    {
        public static string GetSaltAndHash(string accessCode)
        {
            var salt = SaltedHasher.GetSalt();
            return $"{salt}:{SaltedHasher.GetHash(accessCode, salt)}";
        }
    }
}
