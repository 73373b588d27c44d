/*
 * View model for four database maintenance actions: backup, create SQL login, restore, and map
 * user to database. Each action is an AdvancedCommand that reports failures as local warnings and
 * can execute only while CommandIsRunning is false. Each execute method first checks
 * SafeToRunWrapper, then launches an overlay view model with a callback that clears
 * CommandIsRunning.
 */
using System.Windows.Input;
using GuiShared;
using ToolControlGUI.Shared;
using ToolControlOperations;
using ToolControlSystem.Enums;

namespace Service_Config.Database
{
    public class DatabaseMigrationVM : AbstractDatabaseVM
    {
        public DatabaseMigrationVM(UserControls.IServiceConfigScreenManager manager) : base(manager)
        {
            // All four commands read the same CommandIsRunning flag, so setting it disables every
            // command at once.
            BackupDbCommand = new AdvancedCommand(manager.ErrorHandlerFactory, ConditionLocations.BackupDbCommand, HandlerType.LocalWarning)
                { ExecuteDelegate = x => BackupDbCommandExecute(), CanExecuteDelegate = x => !CommandIsRunning };
            CreateSqlLoginCommand = new AdvancedCommand(manager.ErrorHandlerFactory, ConditionLocations.CreateSqlLoginCommand, HandlerType.LocalWarning)
                { ExecuteDelegate = x => CreateSqlLoginCommandExecute(), CanExecuteDelegate = x => !CommandIsRunning };
            RestoreDbCommand = new AdvancedCommand(manager.ErrorHandlerFactory, ConditionLocations.RestoreDbCommand, HandlerType.LocalWarning)
                { ExecuteDelegate = x => RestoreDbCommandExecute(), CanExecuteDelegate = x => !CommandIsRunning };
            MapUserToDbCommand = new AdvancedCommand(manager.ErrorHandlerFactory, ConditionLocations.MapUserToDbCommand, HandlerType.LocalWarning)
                { ExecuteDelegate = x => MapUserToDbCommandExecute(), CanExecuteDelegate = x => !CommandIsRunning };
        }

        public ICommand BackupDbCommand { get; }

        public ICommand CreateSqlLoginCommand { get; }

        public ICommand RestoreDbCommand { get; }

        public ICommand MapUserToDbCommand { get; }

        /// <summary>
        /// Plain auto-property with no logic of its own in this class.
        /// </summary>
        public override bool IsChanged { get; set; }

        private void BackupDbCommandExecute()
        {
            // When SafeToRunWrapper returns false, no overlay is created and its callback is never
            // passed on.
            if (!SafeToRunWrapper()) { return; }

            // In this class, CommandIsRunning is reset only through this lambda, so the overlay
            // must invoke it before the commands enable again.
            new BackupDatabaseOverlayVM(Manager, () => { CommandIsRunning = false; }).Launch();
        }

        private void CreateSqlLoginCommandExecute()
        {
            if (!SafeToRunWrapper()) { return; }

            new CreateSqlLoginOverlayVM(Manager, () => { CommandIsRunning = false; }).Launch();
        }

        private void RestoreDbCommandExecute()
        {
            if (!SafeToRunWrapper()) { return; }

            new RestoreDatabaseOverlayVM(Manager, () => { CommandIsRunning = false; }).Launch();
        }

        private void MapUserToDbCommandExecute()
        {
            if (!SafeToRunWrapper()) { return; }

            new MapUserToDbOverlayVM(Manager, () => { CommandIsRunning = false; }).Launch();
        }
    }
}
