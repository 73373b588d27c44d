using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Service_Config.UserControls;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using Xunit;

namespace ServiceTests.ServiceConfig
{
    /// <summary>
    /// What the Save command runs (ScreenManager.ExecuteSave): validate, write the preferences
    /// file, read it back into the screens. Under Mono only with SQL Server logins and no change
    /// pending: clearing the passwords (Windows logins) or the changed flag refreshes the WPF
    /// commands (CommandManager, PresentationCore).
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class ScreenManagerSaveTests
    {
        private static ServicePreferences ValidPreferences() => new ServicePreferences
        {
            DatabaseServer = @"db01\SQLEXPRESS",
            DatabaseName = "ToolControl",
            DatabaseUser = "tcs",
            DatabasePassword_V9_0_6_X = "ZW5jcnlwdGVk",
            ServicePort = 8523,
            ServiceStreamingPort = 8524,
            IsAutoClearHistoryEnabled = true,
            AutoClearHistoryDays = 90,
        };

        private static void Save(ScreenManager manager)
        {
            try
            {
                typeof(ScreenManager).GetMethod("ExecuteSave", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static string PreferencesPath => new FileTypesLocator(FileTypes.ServicePreferences, true).FullPath;

        [Fact]
        public void SavedPreferencesAreReadBackIntoTheScreens()
        {
            var edited = ValidPreferences();
            var manager = WindowlessScreenManager.Create(edited);

            Save(manager);

            var shown = manager.Preferences;
            Assert.NotSame(edited, shown);
            Assert.Equal((@"db01\SQLEXPRESS", "ToolControl", "tcs", "ZW5jcnlwdGVk", 8523, 8524, true, 90),
                (shown.DatabaseServer, shown.DatabaseName, shown.DatabaseUser, shown.DatabasePassword_V9_0_6_X, shown.ServicePort, shown.ServiceStreamingPort, shown.IsAutoClearHistoryEnabled, shown.AutoClearHistoryDays));
            Assert.False(manager.IsChanged);
        }

        [Fact]
        public void InvalidPreferencesAreNotWritten()
        {
            Save(WindowlessScreenManager.Create(ValidPreferences()));
            var before = File.ReadAllText(PreferencesPath);

            var edited = ValidPreferences();
            edited.DatabaseName = "Other";
            edited.DatabaseServer = " ";
            edited.DatabaseUser = null;
            edited.ServicePort = 70000;
            var manager = WindowlessScreenManager.Create(edited);

            var e = Assert.Throws<ToolControlValidationException>(() => Save(manager));
            Assert.Equal(new[] { FieldTypes.DatabaseServer, FieldTypes.Username, FieldTypes.ServicePort }, e.ValidationErrors.ConvertAll(x => x.Field).ToArray());
            Assert.Equal(before, File.ReadAllText(PreferencesPath));
            Assert.Same(edited, manager.Preferences);
        }
    }
}
