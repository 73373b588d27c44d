using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;

namespace ToolControlOperations
{
    /// <summary>
    /// RSA key files kept by the installer (private Rsa, public RsaPublic, as RSA XML) and the
    /// symmetric cipher used for encrypted files. EncryptKey needs only the public key.
    /// </summary>
    public class KeyManager
    {
        private const int RSA_KEY_SIZE = 2048;

        /// <summary>
        /// Padding for every key encrypted with the current key pair.
        /// </summary>
        protected internal static readonly RSAEncryptionPadding mPaddingType = RSAEncryptionPadding.OaepSHA1;

        protected static RSA RsaNew()
        {
            return new RSACryptoServiceProvider(RSA_KEY_SIZE);
        }

        /// <summary>
        /// Loads a key file of the given type; throws when the file is missing.
        /// </summary>
        protected static RSA RsaLoadFromFile(FileTypes keyFile)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(File.ReadAllText(new FileTypesLocator(keyFile, false).FullPath));
            return rsa;
        }

        protected internal static RSA RsaPublic()
        {
            return RsaLoadFromFile(FileTypes.RsaPublic);
        }

        protected internal static SymmetricAlgorithm GetSymmetric()
        {
            return TripleDES.Create();
        }

        /// <summary>
        /// Encrypts ASCII text with the public key; the Base-64 result is what
        /// ServiceKeyManager.DecryptKey reads back.
        /// </summary>
        public static string EncryptKey(string key)
        {
            using (RSA rsa = RsaPublic())
            {
                return Convert.ToBase64String(rsa.Encrypt(Encoding.ASCII.GetBytes(key), mPaddingType));
            }
        }
    }
}
