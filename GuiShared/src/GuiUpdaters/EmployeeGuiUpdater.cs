using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    /// <summary>
    /// Saves an employee through the service, may upload a new image for it, then applies the
    /// service's reply locally.
    /// </summary>
    public class EmployeeGuiUpdater : AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.EmployeeUpdate;

        public WcfEmployeeUpdate Update { get; private set; }

        private readonly string mNewImageFilePath;

        public EmployeeGuiUpdater(WcfEmployeeUpdate update, string newImageFilePath = null)
        {
            Update = update;
            mNewImageFilePath = newImageFilePath;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.EmployeeUpdater(Update, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.EmployeeUpdateEvent>().Publish(Update.Employee.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // A new employee (id -1) gets its id from the service reply, so its image is pushed
            // only after the save; an existing one's image goes first.
            var isNew = Update.Employee.Id == -1;
            if (!isNew && !string.IsNullOrWhiteSpace(mNewImageFilePath))
            {
                new FileManagement.ImagePusher(Update.Employee, mNewImageFilePath, info).Push();
            }
            Update = info.ServiceInterface.EmployeeUpdates(new List<WcfEmployeeUpdate> { Update }).First();
            if (isNew && !string.IsNullOrWhiteSpace(mNewImageFilePath))
            {
                new FileManagement.ImagePusher(Update.Employee, mNewImageFilePath, info).Push();
            }
        }
    }
}
