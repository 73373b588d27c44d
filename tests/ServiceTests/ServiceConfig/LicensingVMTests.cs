using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Service_Config.UserControls;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Xunit;

namespace ServiceTests.ServiceConfig
{
    /// <summary>
    /// The licence import checks the chosen file with Refresh(path) before copying it (the file
    /// dialog itself is WPF). A file that claims the service for this machine but carries no valid
    /// signature is refused.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class LicensingVMTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ChosenLicenceFileWithoutValidSignatureIsRefused(bool withMadeUpSignature)
        {
            var vm = new LicensingVM(WindowlessScreenManager.Create(new ServicePreferences()));
            // No valid licence can be installed here.
            Assert.True(vm.IsLicenseError);
            Assert.False(vm.ImportFailed);

            var licence = new LicenseInfo
            {
                CompanyName = "Test",
                InstallationId = vm.LocalInstallationId,
                LicenseSignatureVersion = LicenseInfo.CurrentLicenseSignatureVersion,
                Products = new List<LicenseProductInfo>
                {
                    new LicenseProductInfo
                    {
                        IsNotDemo = true, PartNumber = "P1", AllowServiceInstallation = true,
                        SupportExpirationDate = DateTime.Today.AddYears(1).ToString(LicenseProductInfo.ExpirationDateFormat),
                    },
                },
                Signature = withMadeUpSignature ? Convert.ToBase64String(Enumerable.Repeat((byte)0x5A, 256).ToArray()) : null,
            };
            var chosenFile = Path.Combine(ProgramDataFixture.Folder, "Chosen-" + Guid.NewGuid().ToString("N") + ".xml");
            Directory.CreateDirectory(ProgramDataFixture.Folder);
            // ToXmlString declares utf-16: the file is written so (the admin GUI's LicenseGetter reads the bytes the same way).
            File.WriteAllText(chosenFile, licence.ToXmlString(), Encoding.Unicode);

            vm.Refresh(chosenFile);

            Assert.Equal("Test", vm.LicenseInfoVM.LicenseInfo?.CompanyName);
            Assert.True(vm.IsLicenseError);
            Assert.True(vm.ImportFailed);
            Assert.Equal($"{ConditionCodes.NoValidLicense} ({(int)ConditionCodes.NoValidLicense})", vm.LicenseStatus);
            Assert.True(vm.RefreshLicenseCommand.CanExecute(null));
        }
    }
}
