/*
 * Makes random Base64 salts and derives Base64 PBKDF2 hashes from a string and a salt; the same
 * input and salt always give the same hash.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ToolControlSystem
{
    public class SaltedHasher
    {
        public const string Salt = "SALT_PLACEHOLDER";
        private const int Iterations = 10000;

        public static string GetSalt()
        {
            var salt = new byte[32];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(salt);

                return Convert.ToBase64String(salt);
            }
        }

        public static string GetHash(string hashee, string salt)
        {
            // The salt must be valid Base64, or Convert.FromBase64String throws a FormatException.
            var bytes = new Rfc2898DeriveBytes(hashee, Convert.FromBase64String(salt), Iterations);
            // Twenty derived bytes encode to a 28-character Base64 string.
            var hash = bytes.GetBytes(20);

            return Convert.ToBase64String(hash);
        }
    }
}
