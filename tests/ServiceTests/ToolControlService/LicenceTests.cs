/*
 * Writes a licence file for this machine's installation id into the program-data folder, then
 * checks that the licence validator and the jobs gated on it refuse that file. InstallLicence is
 * the shared first step: each test calls it before checking anything, so the file on disk is the
 * one under test. The theory runs both signature cases through the validator. The fact uses the
 * case with a signature against the seat manager and the licence download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ToolControlOperations;
using ToolControlService.CallbackManagement;
using ToolControlService.FileManagement;
using ToolControlService.ToolCribSeatManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// No licence can be made here (there is no private key). The files below claim the service,
    /// the customer API and tool-crib seats for this machine; one has no signature, the other a
    /// made-up one.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class LicenceTests
    {
        /// <summary>
        /// The product grants service installation, the customer API and 5 seats, with support
        /// running a year from today, so only the signature is left to make the licence fail.
        /// </summary>
        private static LicenseInfo InstallLicence(bool withMadeUpSignature)
        {
            var licence = new LicenseInfo
            {
                CompanyName = "Test",
                CompanyLocation = "Lab",
                InstallationId = LicenseValidator.GetInstallationId(false),
                LicenseSignatureVersion = LicenseInfo.CurrentLicenseSignatureVersion,
                Products = new List<LicenseProductInfo>
                {
                    new LicenseProductInfo
                    {
                        IsNotDemo = true, PartNumber = "P1", Description = "Service", AllowServiceInstallation = true,
                        AllowCustomerApi = true, NumberOfToolCribSeats = 5,
                        SupportExpirationDate = DateTime.Today.AddYears(1).ToString(LicenseProductInfo.ExpirationDateFormat),
                    },
                },
                Signature = withMadeUpSignature ? Convert.ToBase64String(Enumerable.Repeat((byte)0x5A, 256).ToArray()) : null,
            };
            var locator = new FileTypesLocator(FileTypes.License, false);
            // Guards that the write lands inside the test fixture's folder and not in the
            // machine's real licence location.
            Assert.StartsWith(ProgramDataFixture.Folder, locator.FullPath);
            locator.CreateDirectoryIfDoesNotExist();
            // WriteAllText overwrites any licence a previous test wrote, so each test checks its
            // own file.
            File.WriteAllText(locator.FullPath, licence.ToXmlString());
            return licence;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UnsignedAndAlteredLicencesAreRefused(bool withMadeUpSignature)
        {
            var licence = InstallLicence(withMadeUpSignature);
            // The licence's own flags are on, so the refusals below come from validation alone.
            Assert.True(licence.AllowServiceInstallation && licence.CustomerApiEnabled);

            Assert.Equal(ConditionCodes.NoValidLicense, LicenseValidator.LicenseValidationCheck(licence, LicenseValidator.GetInstallationId(false)));
            // The host starts the customer API on GetCurrent(false)?.CustomerApiEnabled: it stays off.
            Assert.Null(LicenseValidator.GetCurrent(false));
        }

        [Fact]
        public void JobsBehindTheCheckRefuseAnAlteredLicence()
        {
            InstallLicence(true);

            // The seat request throws NoValidLicense even though the licence grants 5 seats.
            var seat = Assert.Throws<ToolControlException>(() => new ToolCribSeatManager(new AdminChannelList()).RequestSeat(null));
            Assert.Equal(ConditionCodes.NoValidLicense, seat.Condition.Condition);

            var download = Assert.Throws<ToolControlException>(() =>
                FileGetterFactory.GetFileStream(new WcfFileTransferRequest { Type = FileTypes.License }, new ServicePreferences()));
            // The licence download is answered as FileNotFound even though a licence file was just
            // written.
            Assert.Equal(ConditionCodes.FileNotFound, download.Condition.Condition);
        }
    }
}
