/*
 * Reads and writes the service preferences as XML at a path that FileTypesLocator fixes once in
 * the constructor. It also upgrades a stored database password into the current encrypted field.
 */
using Common;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using System.Xml.Serialization;
using ToolControlSystem.FileTransfer;
using ToolControlOperations;
using Log = Common.Log;

namespace ToolControlService.FileManagement
{
    public class ServicePreferencesFileManager
    {
        private string mFilePath;

        public ServicePreferencesFileManager()
        {
            mFilePath = (new FileTypesLocator(FileTypes.ServicePreferences, true)).FullPath;
        }

        /// <returns>A ServicePreferences obj de-persisted from a file, or null if none existed</returns>
        public ServicePreferences GetFromFile()
        {
            return XmlReaderSafe.ReadFromXmlFile<ServicePreferences>(mFilePath);
        }

        public void SaveToFile(ServicePreferences preferences)
		{
            XmlReaderSafe.WriteToXmlFile(preferences, mFilePath);
        }

        /// <summary>
        /// Usually servicePreferences.DatabasePassword would be passed
        /// </summary>
        public void ConvertFromLegacyAndSave(ServicePreferences preferences)
        {
            // Runs only for SQL authentication when the current field is empty. Once a password
            // has been converted, or under Windows authentication, nothing is changed or saved.
            if (!preferences.DatabaseUseWindowsAuthentication && string.IsNullOrEmpty(preferences.DatabasePassword_V9_0_6_X))
            {
                // The V9_0_5_X value is preferred over the older DatabasePassword. Each is
                // decrypted with its own scheme, re-encrypted with KeyManager and saved straight
                // away, and the old fields are left as they were.
                if (!string.IsNullOrEmpty(preferences.DatabasePassword_V9_0_5_X))
                {
                    Log.Write("Converting V9.0.5.X Database Password");
                    preferences.DatabasePassword_V9_0_6_X = 
                        KeyManager.EncryptKey(ServiceKeyManager.DecryptKeyV9_0_5_X(preferences.DatabasePassword_V9_0_5_X));
                    SaveToFile(preferences);

                } else if (!string.IsNullOrEmpty(preferences.DatabasePassword))
                {
                    Log.Write("Converting Legacy Database Password");
                    preferences.DatabasePassword_V9_0_6_X = KeyManager.EncryptKey(Common.Encryption.LegacyDesDecrypt(preferences.DatabasePassword));
                    SaveToFile(preferences);
                }
            }   
        }
    }
}
