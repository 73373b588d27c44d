/*
 * Supplies the license file to FileGetter and keeps the parsed result. Reading LicenseInfo loads
 * the license on first use, and ForceGetFromService temporarily forces a service download.
 * ProcessStream deserializes the XML and keeps the license only if its signature verifies.
 */
using Common;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.FileManagement
{
    public class LicenseGetter : IFileGetter
    {
        private LicenseInfo mLicenseInfo;

        public IStreamingInfo StreamInfo { get; }

        public WcfFileTransferRequest FileInfo { get; internal set; }

        public bool ForceServiceUpdate { get; private set; }

        public bool LocalSaveOverride { get; }

        public bool DownloadedFromService { get; private set; }

        public LicenseInfo LicenseInfo
        {
            get
            {
                // The flag is reset on every read, so it is true only when this read caused a
                // service download. A rejected license stays null, so later reads try again.
                DownloadedFromService = false;
                if (mLicenseInfo == null)
                {
                    DownloadedFromService = FileGetter.ExecuteGetter(this);
                }
                return mLicenseInfo;
            }
        }

        public LicenseInfo ForceGetFromService()
        {
            // The previous flag value is restored afterwards, so forcing affects only this call.
            var forceSaved = ForceServiceUpdate;
            ForceServiceUpdate = true;
            DownloadedFromService = FileGetter.ExecuteGetter(this);
            ForceServiceUpdate = forceSaved;

            return mLicenseInfo;
        }

        public bool ExtractFromZip { get; } = false;

        public LicenseGetter(IStreamingInfo streamInfo, GuiTypes guiType)
        {
            StreamInfo = streamInfo;
            switch (guiType)
            {
                // The admin client always downloads and never saves locally; the other listed
                // types read the local copy first and save downloads.
                case GuiTypes.AdminClient:
                    ForceServiceUpdate = true;
                    LocalSaveOverride = true;
                    break;
                case GuiTypes.Device:
                case GuiTypes.ToolCrib:
                case GuiTypes.LockerHub:
                case GuiTypes.Portal:
                case GuiTypes.KeylessEntry:
                case GuiTypes.RotaryTambour:
                    ForceServiceUpdate = false;
                    LocalSaveOverride = false;
                    break;
                case GuiTypes.ServiceConfig:
                    // ServiceConfig is rejected outright, and any type not listed throws
                    // NotImplementedException.
                    throw new NotSupportedException(guiType.ToString());
                default:
                    throw new NotImplementedException();
            }

            FileInfo = new WcfFileTransferRequest { Type = FileTypes.License };
        }

        public Stream GetStream()
        {
            // Returning null makes FileGetter pull the license with PullFileFromService.
            return null;
        }

        public void ProcessStream(Stream theStream)
        {
            theStream.Seek(0, SeekOrigin.Begin);
            var serializer = new XmlSerializer(typeof(LicenseInfo));
            // DTD processing is prohibited and no resolver is set, so external entities and DTDs
            // are not loaded while parsing.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            LicenseInfo licenseInfo;
            using (var reader = XmlReader.Create(theStream, readerSettings))
            {
                licenseInfo = (LicenseInfo)serializer.Deserialize(reader);
            }

            // A failed check also discards any license held from an earlier load.
            if (LicensingHelper.VerifyLicenseSignature(licenseInfo))
            {
                mLicenseInfo = licenseInfo;
            }
            else
            {
                Log.Write("Invalid license");
                mLicenseInfo = null;
            }
        }

        public void Cleanup() { }
    }
}
