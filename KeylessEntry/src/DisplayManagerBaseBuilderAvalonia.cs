/*
 * Supplies the Avalonia implementations that the display manager base builds itself from. The
 * builder, error handler and property-change hooks all send their work to the Avalonia UI thread.
 * The command factory is the reactive one.
 */
using Common.EventAggregator;
using GuiShared;
using GuiShared.ServiceInterface;
using ToolControlSystem;
using Avalonia.Threading;

namespace KeylessEntry
{
    class DisplayManagerBaseBuilderAvalonia : IDisplayManagerBaseBuilder
    {
        public ICommandFactory CreateCommandFactory(IErrorHandlerFactory errorHandlerFactory)
        {
            return new AdvancedReactiveCommandFactory(errorHandlerFactory);
        }

        public IErrorHandlerFactory CreateErrorHandlerFactory(IDisplayManagerBase target)
        {
            // The first delegate awaits InvokeAsync so its caller can wait for the UI-thread work
            // to finish. The second only posts and returns at once.
            return new ErrorHandlerFactory(target, async x => await Dispatcher.UIThread.InvokeAsync(x), x => Dispatcher.UIThread.Post(x), asyncEvents: false);
        }

        public IEventAggregator CreateEventAggregator()
        {
            // Events published for the UI thread reach subscribers through
            // DispatcherFacadeAvalonia, which posts them to the Avalonia dispatcher.
            return new EventAggregator(new DispatcherFacadeAvalonia());
        }

        public IObservableCollectionFactory CreateObservableCollectionFactory()
        {
            return new ObservableCollectionRangeAvaloniaFactory();
        }

        public ServiceOperationWrapper CreateServiceOperationWrapper(IDisplayManagerBase target)
        {
            return new ServiceOperationWrapper(target);
        }

        public ISoundManager CreateSoundManager(IDisplayManagerBase target)
        {
            return null;
        }

        public void SetupNotifyPropertyChangedBase()
        {
            // Property-change notifications raised through the shared base class are queued on the
            // UI thread instead of firing on the thread that raised them.
            Common.NotifyPropertyChangedBase.LoadEventWrapper(x => Dispatcher.UIThread.Post(x));
        }
    }
}
