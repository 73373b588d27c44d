/*
 * Creates the platform-specific parts a display manager needs. Order matters where one part feeds
 * another: CreateCommandFactory takes the error handler factory, so that must be made first, and
 * several methods receive the manager being built.
 */
using Common.EventAggregator;
using GuiShared.ServiceInterface;
using ToolControlSystem;

namespace GuiShared
{
    /// <summary>
    /// Platform-specific parts that AbstractDisplayManagerBase builds once in its constructor.
    /// </summary>
    public interface IDisplayManagerBaseBuilder
    {
        IEventAggregator CreateEventAggregator();
        IErrorHandlerFactory CreateErrorHandlerFactory(IDisplayManagerBase target);
        ICommandFactory CreateCommandFactory(IErrorHandlerFactory errorHandlerFactory);
        IObservableCollectionFactory CreateObservableCollectionFactory();
        void SetupNotifyPropertyChangedBase();
        ServiceOperationWrapper CreateServiceOperationWrapper(IDisplayManagerBase target);
        ISoundManager CreateSoundManager(IDisplayManagerBase target);
    }
}
