/*
 * Holds a device's serial number and service connection settings in a serializable form, saved to
 * and loaded from an XML file at the DeviceRecoveryInfo file location. It is built from
 * ServiceConnectionParameters or WcfDeviceParameters, can rebuild ServiceConnectionParameters, and
 * can be checked against current device parameters.
 */
using System;
using System.Text;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    [Serializable]
    public class DeviceRecoveryInfo : ILoggable
    {
        public string DeviceSerialNumber { get; set; }

        public string DeviceServiceConnectionUrl { get; set; }

        public int DeviceServicePort { get; set; }

        public bool DeviceServiceUseHttps { get; set; }

        public string DeviceHttpsServicePath { get; set; }

        public string DeviceHttpsStreamingPath { get; set; }

        /// <summary>
        /// The parameterized constructors set this to false; nothing else in this class changes it.
        /// </summary>
        public bool DeviceRecoveryIsActive { get; set; }

        /// <summary>
        /// Leaves every property at its default, for values filled in afterwards, such as when
        /// reading the file.
        /// </summary>
        public DeviceRecoveryInfo()
        { }

        public DeviceRecoveryInfo(string deviceSerialNumber, ServiceConnectionParameters serviceConnectionParams)
        {
            DeviceSerialNumber = deviceSerialNumber;
            DeviceServiceConnectionUrl = serviceConnectionParams.ComputerName;
            DeviceServicePort = serviceConnectionParams.Port;
            DeviceServiceUseHttps = serviceConnectionParams.UseHttps;
            DeviceHttpsServicePath = serviceConnectionParams.HttpsServicePath;
            DeviceHttpsStreamingPath = serviceConnectionParams.HttpsStreamingPath;
            DeviceRecoveryIsActive = false;
        }

        public DeviceRecoveryInfo(WcfDeviceParameters deviceParameters)
            : this(deviceParameters.SerialNumber, deviceParameters.ServiceConnectionParams)
        { }

        /// <summary>
        /// Serial numbers must match exactly, case included, and a null serial in deviceParameters
        /// throws. Connection settings are compared through IsEquivalentTo against a freshly built
        /// parameters object, and DeviceRecoveryIsActive is not compared.
        /// </summary>
        public bool IsMatchToDeviceParameters(WcfDeviceParameters deviceParameters)
        {
            return deviceParameters.SerialNumber.Equals(DeviceSerialNumber) &&
                   deviceParameters.ServiceConnectionParams.IsEquivalentTo(GetServiceConnectionParameters());
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be read; read errors are logged by
        /// message only.
        /// </summary>
        public static DeviceRecoveryInfo GetFromFile()
        {
            try
            {
                var infoFileName = new FileTypesLocator(FileTypes.DeviceRecoveryInfo).FullPath;
                if (System.IO.File.Exists(infoFileName))
                {
                    Log.Write(Log.Type.Error, "Loading device recovery info from file");
                    return XmlReaderSafe.ReadFromXmlFile<DeviceRecoveryInfo>(infoFileName);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
            }
            return null;
        }

        public void WriteToFile()
        {
            var locator = new FileTypesLocator(FileTypes.DeviceRecoveryInfo);
            // Creates the target directory if needed. Write failures propagate to the caller,
            // unlike in GetFromFile.
            if (!System.IO.Directory.Exists(locator.Directory))
            {
                System.IO.Directory.CreateDirectory(locator.Directory);
            }

            XmlReaderSafe.WriteToXmlFile<DeviceRecoveryInfo>(this, locator.FullPath);
        }

        public ServiceConnectionParameters GetServiceConnectionParameters()
        {
            // Builds a new parameters object on each call, so changes to it do not affect this
            // instance.
            return new ServiceConnectionParameters(DeviceServiceConnectionUrl, DeviceServicePort,
                DeviceServiceUseHttps, DeviceHttpsServicePath, DeviceHttpsStreamingPath);
        }

        public string LogInfo()
        {
            // Produces "Name: value; " pairs, with every property included.
            var sb = new StringBuilder("DeviceRecoveryInfo: ");

            sb.Append("DeviceSerialNumber: " + DeviceSerialNumber + "; ");
            sb.Append(string.Format("{0}: {1}; ", nameof(DeviceRecoveryIsActive), DeviceRecoveryIsActive));
            sb.Append("DeviceServiceConnectionUrl: " + DeviceServiceConnectionUrl + "; ");
            sb.Append($"{nameof(DeviceServicePort)}: {DeviceServicePort}; ");
            sb.Append($"{nameof(DeviceServiceUseHttps)}: {DeviceServiceUseHttps}; ");
            sb.Append("DeviceHttpsServicePath: " + DeviceHttpsServicePath + "; ");
            sb.Append("DeviceHttpsStreamingPath: " + DeviceHttpsStreamingPath + "; ");

            return sb.ToString();
        }
    }
}
