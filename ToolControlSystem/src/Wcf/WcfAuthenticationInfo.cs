namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Authentication values the clients and the service share.
    /// </summary>
    public static class WcfAuthenticationInfo
    {
        /// <summary>
        /// Salt a client hashes a login password with before it is sent; the service hashes the
        /// result again with the user's own salt.
        /// </summary>
        public const string PublicSalt = SaltedHasher.Salt;
    }
}
