using System;
using Common;
using ToolControlSystem;

namespace ToolControlGUI.Licensing
{
    /// <summary>
    /// A licence file as read from disk, for display. A missing or unreadable file leaves
    /// LicenseInfo null.
    /// </summary>
    public class LicenseInfoVM : NotifyPropertyChangedBase
    {
        private LicenseInfo mLicenseInfo;

        public LicenseInfo LicenseInfo
        {
            get => mLicenseInfo;
            private set
            {
                mLicenseInfo = value;
                OnPropertyChanged(nameof(LicenseInfo));
            }
        }

        public void LoadFromFile(string filePath)
        {
            try
            {
                LicenseInfo = XmlReaderSafe.ReadFromXmlFile<LicenseInfo>(filePath);
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Warning, $"License file {filePath} not read: {e.Message}");
                LicenseInfo = null;
            }
        }
    }
}
