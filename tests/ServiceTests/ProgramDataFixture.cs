using System;
using System.IO;
using ToolControlSystem.FileTransfer;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// Points the program-data folder at a temp folder. FileTypesLocator reads the override once,
    /// so it is set before any test of the collection touches it.
    /// </summary>
    public class ProgramDataFixture
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "tcs-programdata-" + Guid.NewGuid().ToString("N"));

        static ProgramDataFixture()
        {
            Environment.SetEnvironmentVariable(FileTypesLocator.PROGRAM_DATA_OVERRIDE_VARIABLE, Folder);
        }
    }

    [CollectionDefinition(Name)]
    public class ProgramDataCollection : ICollectionFixture<ProgramDataFixture>
    {
        public const string Name = "ProgramData";
    }
}
