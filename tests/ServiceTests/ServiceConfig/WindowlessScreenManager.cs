using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Service_Config.UserControls;
using ToolControlService.FileManagement;
using ToolControlSystem;

namespace ServiceTests.ServiceConfig
{
    /// <summary>
    /// Mono has no WPF: ScreenManager's constructor loads PresentationFramework (ThreadHelper reads
    /// Application.Current, CollectionViewSource builds the screen list). Its save path does not, so
    /// the tests take a ScreenManager without running the constructor and give it only the
    /// preferences file manager and the preferences, as the constructor does.
    /// </summary>
    internal static class WindowlessScreenManager
    {
        public static ScreenManager Create(ServicePreferences preferences)
        {
            Directory.CreateDirectory(Path.Combine(ProgramDataFixture.Folder, "Service"));
            var manager = (ScreenManager)FormatterServices.GetUninitializedObject(typeof(ScreenManager));
            typeof(ScreenManager).GetField("mPreferencesFileMgr", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(manager, new ServicePreferencesFileManager());
            manager.Preferences = preferences;
            return manager;
        }
    }
}
