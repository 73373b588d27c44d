using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Common;
using Microsoft.Win32;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;

namespace ToolControlOperations
{
    /// <summary>
    /// Reads the installed licence file and accepts it only when its signature verifies with the
    /// public key held by LicensingHelper and it was issued for this installation.
    /// </summary>
    public static class LicenseValidator
    {
        /// <summary>
        /// The installed licence, or null when there is none or it does not pass
        /// LicenseValidationCheck.
        /// </summary>
        public static LicenseInfo GetCurrent(bool writeToLog = true)
        {
            try
            {
                var path = new FileTypesLocator(FileTypes.License, false).FullPath;
                if (!File.Exists(path))
                {
                    if (writeToLog)
                    {
                        Log.Write(Log.Type.Warning, "License file not found: " + path);
                    }
                    return null;
                }

                var licenseInfo = File.ReadAllText(path).FromXmlString();
                var result = LicenseValidationCheck(licenseInfo, GetInstallationId(writeToLog));
                if (result != ConditionCodes.Success)
                {
                    Log.Write(Log.Type.Warning, $"License rejected: {result}");
                    return null;
                }

                if (writeToLog)
                {
                    Log.Write(licenseInfo.LogInfo());
                }
                return licenseInfo;
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Warning, "License could not be read: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Success only for a licence whose signature verifies, whose installation id is the given
        /// one and which still allows the service to be installed.
        /// </summary>
        public static ConditionCodes LicenseValidationCheck(LicenseInfo licenseInfo, string installationId)
        {
            if (licenseInfo == null)
            {
                return ConditionCodes.LicenseNotFound;
            }

            bool signatureValid;
            try
            {
                signatureValid = LicensingHelper.VerifyLicenseSignature(licenseInfo);
            }
            catch (Exception)
            {
                signatureValid = false;
            }

            if (!signatureValid
                || installationId == null
                || !string.Equals(licenseInfo.InstallationId, installationId, StringComparison.OrdinalIgnoreCase)
                || !licenseInfo.AllowServiceInstallation)
            {
                return ConditionCodes.NoValidLicense;
            }

            return ConditionCodes.Success;
        }

        /// <summary>
        /// The SHA-1 of this machine's identifier as eight dash-separated groups of five hex digits,
        /// or null when no identifier can be read.
        /// </summary>
        public static string GetInstallationId(bool writeToLog)
        {
            try
            {
                var machineId = ReadMachineId();
                if (string.IsNullOrWhiteSpace(machineId))
                {
                    if (writeToLog)
                    {
                        Log.Write(Log.Type.Error, "No machine identifier for the installation id");
                    }
                    return null;
                }

                using (var sha = SHA1.Create())
                {
                    var hex = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(machineId.Trim())).Select(b => b.ToString("X2")));
                    return string.Join("-", Enumerable.Range(0, LicensingHelper.INSTALLATION_ID_EXPECTED_SEGMENT_COUNT)
                        .Select(i => hex.Substring(i * LicensingHelper.INSTALLATION_ID_SECTION_SIZE, LicensingHelper.INSTALLATION_ID_SECTION_SIZE)));
                }
            }
            catch (Exception e)
            {
                if (writeToLog)
                {
                    Log.Write(e);
                }
                return null;
            }
        }

        private static string ReadMachineId()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key?.GetValue("MachineGuid") as string;
                }
            }

            foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(file))
                {
                    return File.ReadAllText(file);
                }
            }
            return null;
        }
    }
}
