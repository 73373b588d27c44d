using System;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Contract for drawer additional data
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDrawerData : ILoggable
    {
        /// <summary>
        /// Drawer Number
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public int DrawerNumber { get; set; }

        /// <summary>
        /// Valid Camera Training
        /// </summary>
        [DataMember]
        public bool ValidCameraTraining { get; set; }

        /// <summary>
        /// Valid Signature Training
        /// </summary>
        [DataMember]
        public bool ValidSignatureTraining { get; set; }

        /// <summary>
        /// Bad Scan Flag
        /// </summary>
        [DataMember]
        public bool BadScan { get; set; }



        /// <summary>
        /// Used by LogInfo with the invariant culture, so logged dates read the same on every
        /// machine, for example "03/07/2024 14:05".
        /// </summary>
        private const string DateTimeLogFormatString = "MM/dd/yyyy HH:mm";


        /// <summary>
        /// Valid Camera Training Date
        /// </summary>
        [DataMember]
        public DateTime CameraTrainingDateTime { get; set; }


        /// <summary>
        /// Valid Full Signature Training date
        /// </summary>
        [DataMember]
        public DateTime FullSignatureTrainingDateTime { get; set; }


        /// <summary>
        /// Has Individual Signature Training
        /// </summary>
        [DataMember]
        public bool HasIndividualSignatureTraining { get; set; }

        /// <summary>
        /// Valid individual Signature Training Date
        /// </summary>
        [DataMember]
        public DateTime IndividualSignatureTrainingDateTime { get; set; }

        /// <summary>
        /// Valid Bad Scan Date
        /// </summary>
        [DataMember]
        public DateTime BadScanDateTime { get; set; }


        /// <summary>
        /// Empty constructor
        /// </summary>
        public WcfDrawerData()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="drawerNumber">Drawer number</param>
        public WcfDrawerData(int drawerNumber)
        {
            // The constructor starts a drawer as untrained and flagged as a bad scan, so it must
            // be trained and scanned before either flag clears.
            DrawerNumber = drawerNumber;
            ValidCameraTraining = false;
            ValidSignatureTraining = false;
            HasIndividualSignatureTraining = false;
            BadScan = true;
            // A fixed sentinel time stands in for "never happened", because DateTime is not
            // nullable here; every training and scan date starts at this value until set.
            DateTime arbitraryEmptyValueDate = new DateTime(2000, 1, 1, 1, 1, 1);
            
            CameraTrainingDateTime = arbitraryEmptyValueDate;
            FullSignatureTrainingDateTime = arbitraryEmptyValueDate;
            IndividualSignatureTrainingDateTime = arbitraryEmptyValueDate;
            BadScanDateTime = arbitraryEmptyValueDate;
        }

        /// <summary>
        /// Call this when camera training complete
        /// Will update camera time and flags
        /// </summary>
        public void CameraTrainingCompleted()
        {
            // Stored as UTC; LogInfo appends " UTC" to every date on that basis, so a local time
            // here would be mislabeled in logs.
            CameraTrainingDateTime = DateTime.UtcNow;
            ValidCameraTraining = true;
            // New camera training invalidates both kinds of signature training, so signatures must
            // be retrained against the new camera baseline.
            ValidSignatureTraining = false; // Turns off for retraining need
            HasIndividualSignatureTraining = false; // Turns off for retraining need
        }

        /// <summary>
        /// Call when signature training is complete,
        /// </summary>
        public void FullSignatureTrainingCompleted()
        {
            // Signature training counts only after valid camera training; otherwise the call does
            // nothing, and neither the flag nor the date changes.
            if (ValidCameraTraining)
            {
                ValidSignatureTraining = true;
                FullSignatureTrainingDateTime = DateTime.UtcNow;
            }
        }


        /// <summary>
        /// Call when signature training is complete,
        /// </summary>
        public void IndividualSignatureTrainingCompleted()
        {
            // As with full signature training, this call is ignored unless camera training is
            // valid.
            if (ValidCameraTraining)
            {
                
                HasIndividualSignatureTraining = true;
                IndividualSignatureTrainingDateTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Get logging information
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{nameof(DrawerNumber)}: {DrawerNumber}; ");
            sb.Append($"{nameof(ValidCameraTraining)}: {ValidCameraTraining}; ");
            // Dates are written with an explicit format instead of interpolation so the output
            // does not depend on the current culture.
            sb.Append("CameraTrainingDateTime: " + CameraTrainingDateTime.ToString(DateTimeLogFormatString, CultureInfo.InvariantCulture) + " UTC; ");
            sb.Append($"{nameof(ValidSignatureTraining)}: {ValidSignatureTraining}; ");
            sb.Append("FullSignatureTrainingDateTime: " + FullSignatureTrainingDateTime.ToString(DateTimeLogFormatString, CultureInfo.InvariantCulture) + " UTC; ");
            sb.Append($"{nameof(HasIndividualSignatureTraining)}: {HasIndividualSignatureTraining}; ");
            sb.Append("IndividualSignatureTrainingDateTime: " + IndividualSignatureTrainingDateTime.ToString(DateTimeLogFormatString, CultureInfo.InvariantCulture) + " UTC; ");
            sb.Append($"{nameof(BadScan)}: {BadScan}; ");
            sb.Append("BadScanDateTime: " + BadScanDateTime.ToString(DateTimeLogFormatString, CultureInfo.InvariantCulture) + " UTC; ");
            return sb.ToString();
        }

    }

    /// <summary>
    /// Information for Log In to the drop off device
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDropOffDeviceLogInInfo
    {
        /// <summary>
        /// Employee information
        /// </summary>
        [DataMember]
        public WcfEmployee Employee { get; set; }

        /// <summary>
        /// Employee Permissions
        /// </summary>
        [DataMember]
        public bool[] Permissions { get; set; }

        /// <summary>
        /// Configuration information
        /// </summary>
        [DataMember]
        public WcfConfig Configuration { get; set; }
    }
}
