/*
 * Holds device config override flags read from an optional XML file. GetFromFile returns the
 * file's settings, or defaults when the file is absent or when locating or reading it throws; in
 * that case the exception message is logged.
 */
using System;
using System.IO;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;

namespace GuiShared
{
    [Serializable()]
    public class DeviceConfigOverrideFileSettings
    {
        /// <summary>
        /// Defaults to false, which is also the value whenever no override file is loaded.
        /// </summary>
        public bool SkipDeviceHardDriveCacheSettingsCheck { get; set; } = false;

        public string LogInfo()
        {
            return $"{nameof(SkipDeviceHardDriveCacheSettingsCheck)}: {SkipDeviceHardDriveCacheSettingsCheck}";
        }

        public static DeviceConfigOverrideFileSettings GetFromFile()
        {
            try
            {
                string fullPath = new FileTypesLocator(FileTypes.ConfigOverrideFile, false).FullPath;

                if (File.Exists(fullPath))
                {
                    Log.Write(Log.Type.Initialization, "Loading device config override from file");

                    return XmlReaderSafe.ReadFromXmlFile<DeviceConfigOverrideFileSettings>(fullPath);
                }
            }
            catch (Exception e)
            {
                Log.Write(e.Message);
            }

            return new DeviceConfigOverrideFileSettings();
        }
    }
}
