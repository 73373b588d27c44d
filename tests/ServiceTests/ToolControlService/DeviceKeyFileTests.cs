using System.IO;
using ToolControlOperations;
using ToolControlService;
using ToolControlService.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// The join's last step: the device asks for its key as DeviceKeyGetter does, and the
    /// service's FileGetterFactory serves it from the file it keeps encrypted with the service key.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class DeviceKeyFileTests
    {
        [Fact]
        public void TheDeviceKeyTheJoinAsksForIsServedDecrypted()
        {
            new FileTypesLocator(FileTypes.Rsa, false).CreateDirectoryIfDoesNotExist();
            ServiceKeyManager.MakeNewAsymmetricKeys();
            // The layout LoadEncryptedFile reads, written as the service writes a session's file.
            EmployeeSignatureMaker.Save("device key", "Z9AAV001", 7);
            var encrypted = new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.EncryptedPublicKey, TypeIndex = 7, SerialNumber = "Z9AAV001" });
            var request = new WcfFileTransferRequest { Type = FileTypes.SAVED_REGISTRATION_INFO, DownloadFromService = true };
            File.Copy(encrypted.FullPath, new FileTypesLocator(request).FullPath, true);

            using (var stream = FileGetterFactory.GetFileStream(request, new ServicePreferences()))
            {
                Assert.Equal("device key", new StreamReader(stream).ReadToEnd());
            }
        }
    }
}
