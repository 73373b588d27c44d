using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Common;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;

namespace ToolControlService {
    /// <summary>
    /// Public-key and encryption library used to encrypt data and passwords
    /// both for storage and for in transit by WCF.
    /// </summary>
    public class ServiceKeyManager : KeyManager {
        /// <summary>
        /// load the embedded key stored in the file maintained by the installer
        /// </summary>
        /// <returns>Private RSA object</returns>
        protected static RSA RsaPrivate() {
            return RsaLoadFromFile(FileTypes.Rsa);
        }
        
        /// <summary>
        /// Used by methods that need to decrypt the license key, or can client computer
        /// identification keys on first connection in version 9.0.5.0.
        /// </summary>
        /// <returns></returns>
        private static RSA RsaPrivateV9_0_5_X() {
            return RsaLoadFromFile(FileTypes.RsaOld);
        }

        /// <summary>
        /// Used by installer to create Private/Public Keypair
        /// </summary>
        public static void MakeNewAsymmetricKeys() {
            try {
                // The private key file is checked first. If it already exists, both key files are
                // left untouched, so an installer rerun keeps the existing keypair.
                FileTypesLocator f = new FileTypesLocator(FileTypes.Rsa, false);
                if (File.Exists(f.FullPath)) {
                    Log.Write(@"Already Exists");
                    return;
                }

                FileTypesLocator publicFile = new FileTypesLocator(FileTypes.RsaPublic, false);
                using (RSA test = RsaNew()) {
                    using (StreamWriter sw = new StreamWriter(publicFile.FullPath, false)) {
                        // The public key is written before the private key, and the private file's
                        // existence is the marker checked above. A failure between the two writes
                        // leaves a public key that the next run overwrites with a new pair.
                        sw.Write(test.ToXmlString(false));
                        sw.Close();
                    }

                    using (StreamWriter sw = new StreamWriter(f.FullPath, false)) {
                        sw.Write(test.ToXmlString(true));
                        sw.Close();
                    }
                }
            }
            catch (Exception e) {
                Log.Write(e);
                // The underlying exception is logged but not chained into the thrown
                // ToolControlException.
                throw new ToolControlException(new ConditionInfo(ConditionCodes.Warning, ConditionLocations.CreateNewRSAKey, null), null);
            }
            finally {
                Log.Write("Done");
            }
        }

        /// <summary>
        /// Decrypt a Base-64 string that was encrypted with our public key.
        /// </summary>
        /// <param name="keyEncrypted">Base 64 Encoded Key</param>
        /// <returns>Key in Plain Text</returns>
        public static string DecryptKey(string keyEncrypted) {
            byte[] encoded = DecryptKey(Convert.FromBase64String(keyEncrypted));
            // The decrypted bytes are read as ASCII, so only 7-bit key text round-trips.
            return Encoding.ASCII.GetString(encoded);
        }

        /// <summary>
        /// Decrypt a data set that was encrypted with our public key.
        /// </summary>
        /// <param name="keyEncryptedBytes">key</param>
        /// <returns>byte[] data in Plain Text</returns>
        private static byte[] DecryptKey(byte[] keyEncryptedBytes) {
            using (RSA rsa = RsaPrivate()) {
                // The padding mode comes from mPaddingType in the base class. The V9_0_5_X path
                // below always uses PKCS#1 with a separate key file.
                return rsa.Decrypt(keyEncryptedBytes, mPaddingType);
            }
        }
        
        /// <summary>
        /// Decrypt a Base-64 string that was encrypted with our public key.
        /// </summary>
        /// <param name="keyEncrypted">Base 64 Encoded Key</param>
        /// <returns>Key in Plain Text</returns>
        public static string DecryptKeyV9_0_5_X(string keyEncrypted) {
            byte[] keyEncryptedBytes = Convert.FromBase64String(keyEncrypted);
            using (RSA rsa = RsaPrivateV9_0_5_X()) {
                var decryptedBytes = rsa.Decrypt(keyEncryptedBytes, RSAEncryptionPadding.Pkcs1);
                return Encoding.ASCII.GetString(decryptedBytes);
            }
        }

        /// <summary>
        /// Read File and return a memory stream with a decrypted version of the file.
        /// </summary>
        /// <param name="inFile">File to decrypt</param>
        /// <returns>MemoryStream of File</returns>
        public static MemoryStream LoadEncryptedFile(string inFile) {
            // The file layout is: int32 encrypted-key length, int32 IV length, the RSA-encrypted
            // symmetric key, the IV, and then the ciphertext.
            using (SymmetricAlgorithm tdes = GetSymmetric()) {
                byte[] keyLengthByte = new byte[sizeof(int)];
                byte[] ivLengthByte = new byte[sizeof(int)];

                using (FileStream fin = new FileStream(inFile, FileMode.Open)) {
                    fin.Seek(0, SeekOrigin.Begin);
                    fin.Seek(0, SeekOrigin.Begin);
                    fin.Read(keyLengthByte, 0, sizeof(int));

                    fin.Seek(sizeof(int), SeekOrigin.Begin);
                    fin.Read(ivLengthByte, 0, sizeof(int));

                    int keyLength = BitConverter.ToInt32(keyLengthByte, 0);
                    int ivLength = BitConverter.ToInt32(ivLengthByte, 0);

                    // Ciphertext starts after both length headers. For example, a 128-byte key and
                    // an 8-byte IV give 128 + 8 + 8 = 144.
                    int startc = keyLength + ivLength + 2*sizeof(int);
                    long endc = fin.Length;

                    byte[] keyEncrypted = new byte[keyLength];
                    // The IV is read as stored and passed straight to CreateDecryptor without RSA
                    // decryption, despite its variable name.
                    byte[] ivEncrypted = new byte[ivLength];

                    fin.Seek(2*sizeof(int), SeekOrigin.Begin);
                    fin.Read(keyEncrypted, 0, keyLength);

                    fin.Seek(2*sizeof(int) + keyLength, SeekOrigin.Begin);
                    fin.Read(ivEncrypted, 0, ivLength);

                    // DECRYPT with PrivateKey
                    byte[] key = DecryptKey(keyEncrypted);

                    //create out file to stream
                    MemoryStream msOut = new MemoryStream();

                    //create crypto instance
                    using (MemoryStream msDecrypted = new MemoryStream()) {
                        using (ICryptoTransform decryptor = tdes.CreateDecryptor(key, ivEncrypted)) {
                            using (CryptoStream cs = new CryptoStream(msDecrypted, decryptor, CryptoStreamMode.Write)) {
                                // Ciphertext is copied one cipher block at a time. BlockSize is in
                                // bits, so 64 bits gives 8-byte chunks.
                                int startIndex = tdes.BlockSize/8;
                                byte[] segment = new byte[startIndex];
                                fin.Seek(startc, SeekOrigin.Begin);
                                int indx;
                                int count = 0;
                                do {
                                    indx = fin.Read(segment, 0, startIndex);
                                    count = count + indx;
                                    cs.Write(segment, 0, indx);
                                } while (indx > 0);

                                // FlushFinalBlock strips padding and throws if the key, IV or
                                // padding does not match.
                                cs.FlushFinalBlock();
                                msDecrypted.Seek(0, SeekOrigin.Begin);

                                //write Plain Text to out stream
                                msDecrypted.CopyTo(msOut);
                                // The returned stream is rewound to the start. The caller owns it
                                // and must dispose it.
                                msOut.Seek(0, SeekOrigin.Begin);

                                cs.Close();
                            }
                        }
                        msDecrypted.Close();
                    }
                    fin.Close();
                    return msOut;
                }
            }
        }      
    }
}
