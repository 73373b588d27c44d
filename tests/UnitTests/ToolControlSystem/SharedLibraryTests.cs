/*
 * Checks shared-library behaviour outside a running system: where FileTypesLocator puts service
 * and device files, resource strings, enum aliases, a WCF tool's round trip through
 * DataContractSerializer, and a change-log entry's fields. The locator's folder choice is static
 * state set by ConfigForDevice and ConfigForServiceOrServiceConfig. The locator test switches that
 * state and then sets it back to the service config.
 */
using System.IO;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using Xunit;

namespace UnitTests.ToolControlSystem
{
    public class FileTypesLocatorTests
    {
        [Fact]
        public void ServiceAndDeviceFilesLiveInTheirOwnFolders()
        {
            // Sets the service config first, so the result does not depend on what an earlier test
            // left in the static state.
            FileTypesLocator.ConfigForServiceOrServiceConfig(null);
            var preferences = new FileTypesLocator(FileTypes.ServicePreferences);
            Assert.Equal("ServicePreferences.xml", Path.GetFileName(preferences.FullPath));
            Assert.Equal("Service", Path.GetFileName(preferences.Directory));

            FileTypesLocator.ConfigForDevice();
            var onDevice = new FileTypesLocator(FileTypes.Database);
            Assert.Contains(Path.DirectorySeparatorChar + "Device" + Path.DirectorySeparatorChar, onDevice.FullPath);
            // Restores the service config, so tests that run later do not find the device folders
            // still selected.
            FileTypesLocator.ConfigForServiceOrServiceConfig(null);
        }
    }

    public class ResourceAndEnumTests
    {
        [Fact]
        public void GuiStringsResolveFromTheEmbeddedResources()
        {
            Assert.Equal("Cancel", GUIStrings.Cancel);
        }

        [Fact]
        public void SpellingsThatCallersCompareAreOneValue()
        {
            // These are alias names for one enum value, so a caller comparing against any of these
            // spellings gets the same result.
            Assert.Equal(ConditionCodes.Success, ConditionCodes.SUCCESS);
            Assert.Equal(ConditionCodes.Success, ConditionCodes.Ok);
            Assert.Equal(FileTypes.Database, FileTypes.DataBase);
        }
    }

    public class WcfContractTests
    {
        [Fact]
        public void ToolCrossesTheWireWithItsFields()
        {
            // The ID comes only through the constructor, while the other fields use the
            // initializer; the round trip checks both.
            var tool = new WcfTool(7) { MasterToolID = 3, HomeLocationID = 5, SerialNumber = "SN-1", Quantity = 2.5m, ParentToolID = 9 };
            var serializer = new DataContractSerializer(typeof(WcfTool));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, tool);
                // The stream is rewound before reading; otherwise ReadObject would start at the
                // end of the stream and find nothing to read.
                stream.Position = 0;
                var copy = (WcfTool)serializer.ReadObject(stream);
                Assert.Equal(7, copy.ID);
                Assert.Equal(3, copy.MasterToolID);
                Assert.Equal(5, copy.HomeLocationID);
                Assert.Equal("SN-1", copy.SerialNumber);
                Assert.Equal(2.5m, copy.Quantity);
                Assert.Equal(9, copy.ParentToolID);
            }
        }

        [Fact]
        public void ChangeLogEntryRecordsWhatChangedUnderTheRootLocation()
        {
            // The arguments are null, then employee 12, data id 4, the old value "Red" and the new
            // value "Blue".
            var entry = StatusTypeLogBuilder.BackgroundColorChanged(null, 12, 4, "Red", "Blue");
            Assert.Equal(LogActions.StatusTypeBackgroundColorChanged, entry.Action);
            Assert.Equal(12, entry.EmployeeId);
            Assert.Equal(4, entry.DataIDIs);
            Assert.Equal(EventLog.ROOT_LOCATION_ID, entry.ParentSourceID);
            // The entry's Data must match the shared formatter's output exactly, and the next two
            // lines check that it keeps both values.
            Assert.Equal(EventLog.FormatDataFieldForChange("Red", "Blue"), entry.Data);
            Assert.Contains("Red", entry.Data);
            Assert.Contains("Blue", entry.Data);
        }
    }
}
