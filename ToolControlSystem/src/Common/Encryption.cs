using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public static class Encryption
    {
        /// <summary>
        /// Decrypts a Base-64 value stored by the legacy product: DES with the Unicode key "Key0"
        /// and IV "Iv00", the same scheme LegacyImporter uses for legacy employee passwords.
        /// </summary>
        public static string LegacyDesDecrypt(string encryptedBase64)
        {
            var unicodeEncoding = new UnicodeEncoding();
            using (var des = DES.Create())
            using (ICryptoTransform decryptor = des.CreateDecryptor(unicodeEncoding.GetBytes("Key0"), unicodeEncoding.GetBytes("Iv00")))
            using (var cryptStream = new CryptoStream(new MemoryStream(Convert.FromBase64String(encryptedBase64)), decryptor, CryptoStreamMode.Read))
            using (var streamReader = new StreamReader(cryptStream))
            {
                return streamReader.ReadToEnd();
            }
        }
    }
}
