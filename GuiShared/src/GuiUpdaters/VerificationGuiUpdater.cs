/*
 * Saves a verification update locally or through the service and, when an image file path is
 * given, pushes that image with ImagePusher; it then publishes the verification Id on
 * VerificationUpdateEvent.
 */
namespace GuiShared.GuiUpdaters
{
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.ServiceModel;

    public class VerificationGuiUpdater : AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.VerificationUpdate;

        public WcfVerificationUpdate Update { get; private set; }

        private readonly string mNewImageFilePath;

        public VerificationGuiUpdater(WcfVerificationUpdate update, string newImageFilePath = null)
        {
            Update = update;
            mNewImageFilePath = newImageFilePath;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.VerificationUpdater(Update, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.VerificationUpdateEvent>().Publish(Update.Verification.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // An Id of -1 marks a new verification; its image is pushed only after the service
            // call, using the verification the service returns.
            var isNew = Update.Verification.Id == -1;
            if (!isNew && !string.IsNullOrWhiteSpace(mNewImageFilePath))
            {
                // Called directly, so a failed push stops the method before the verification
                // update is sent.
                new GuiShared.FileManagement.ImagePusher(Update.Verification, mNewImageFilePath, info).Push();
            }
            Update = info.ServiceInterface.VerificationUpdate(Update);
            if (isNew && !string.IsNullOrWhiteSpace(mNewImageFilePath))
            {
                // Here a failed push goes to the error handler with the VerificationImageUpdate
                // location and a display overlay, after the service call has returned.
                info.ErrorHandlerFactory.Invoke(() => new GuiShared.FileManagement.ImagePusher(Update.Verification, mNewImageFilePath, info).Push(), ConditionLocations.VerificationImageUpdate, HandlerType.DisplayOverlay);
            }
        }
    }

}
