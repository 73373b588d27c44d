/*
 * Encrypts a session signature into a per-session file kept under the device's serial number. Each
 * call makes a fresh symmetric key and encrypts that key with the RSA public key from KeyManager.
 * The two length fields at the start let a reader split the encrypted key, the IV and the
 * ciphertext without knowing their sizes in advance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;

namespace ToolControlOperations
{
    /// <summary>
    /// Stores the signature of a tool crib session as the session's encrypted file, in the layout
    /// ServiceKeyManager.LoadEncryptedFile reads: int32 encrypted-key length, int32 IV length, the
    /// RSA-encrypted symmetric key, the IV, then the ciphertext.
    /// </summary>
    public static class EmployeeSignatureMaker
    {
        public static void Save(string signature, string deviceSerialNumber, int sessionId)
        {
            var file = new FileTypesLocator(new WcfFileTransferRequest
            {
                Type = FileTypes.EncryptedPublicKey,
                TypeIndex = sessionId,
                SerialNumber = deviceSerialNumber
            });
            file.CreateDirectoryIfDoesNotExist();

            using (SymmetricAlgorithm symmetric = KeyManager.GetSymmetric())
            using (RSA rsa = KeyManager.RsaPublic())
            {
                // A new key and IV per file means each file can be read only by decrypting its own
                // key with the RSA private key.
                symmetric.GenerateKey();
                symmetric.GenerateIV();
                byte[] keyEncrypted = rsa.Encrypt(symmetric.Key, KeyManager.mPaddingType);

                using (var fout = new FileStream(file.FullPath, FileMode.Create))
                {
                    fout.Write(BitConverter.GetBytes(keyEncrypted.Length), 0, sizeof(int));
                    fout.Write(BitConverter.GetBytes(symmetric.IV.Length), 0, sizeof(int));
                    fout.Write(keyEncrypted, 0, keyEncrypted.Length);
                    fout.Write(symmetric.IV, 0, symmetric.IV.Length);
                    // Disposing the CryptoStream writes the final padded block, and the nesting
                    // makes that happen before the file stream is closed.
                    using (var cs = new CryptoStream(fout, symmetric.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(signature);
                        cs.Write(data, 0, data.Length);
                    }
                }
            }
        }
    }
}
