/*
 * Wraps actions so that exceptions they throw are caught, logged and shown in an error overlay
 * rather than propagating. Get takes the per-call override if one is given, else the constructor's
 * handler type. It returns a closure that runs the action inline, on a thread-pool task, or
 * through a host-supplied UI-thread delegate. All three routes end in
 * ExceptionHelper.ExceptionDisplayHandler with the same location and display manager. Invoke and
 * the generic overloads all go through the parameterless Get, and the generic wrappers call it
 * again each time they run.
 */
using System;
using System.Threading.Tasks;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using GuiShared.ViewModels;

namespace GuiShared
{
  public class ErrorHandlerFactory : IErrorHandlerFactory
  {
    private readonly IDisplayManagerBase mInfo;
    private readonly HandlerType mHandlerType;
    private readonly bool mTestmode;
    private readonly Action<Action> mUiThreadHandlerSync;
    private readonly Action<Action> mUiThreadHandlerAsync;
    private readonly bool mAsyncEvents;

    /// <summary>
    /// The UI thread delegates are supplied by the host; Get uses the sync one unless asyncEvents
    /// is set, and a null value makes DisplayOverlay_UI actions do nothing.
    /// </summary>
    public ErrorHandlerFactory(IDisplayManagerBase info, Action<Action> uiThreadHandlerSync, Action<Action> uiThreadHandlerAsync, HandlerType handlerType = HandlerType.DisplayOverlay, bool testMode = false, bool asyncEvents = false)
    {
      mAsyncEvents = asyncEvents;
      mInfo = info;
      mUiThreadHandlerSync = uiThreadHandlerSync;
      mUiThreadHandlerAsync = uiThreadHandlerAsync;
      mHandlerType = handlerType;
      mTestmode = testMode;
    }

    public Action Get(Action theAction, ConditionLocations location, HandlerType? handlerTypeOverride = null)
    {
      var handlerType = handlerTypeOverride ?? mHandlerType;

      // In test mode the UI-thread route is swapped for a background task, so neither host
      // UI-thread delegate is used.
      if (mTestmode && handlerType == HandlerType.DisplayOverlay_UI)
      {
        handlerType = HandlerType.DisplayOverlay_Background;
      }

      switch (handlerType)
      {
        case HandlerType.DisplayOverlay:
          return () => ExceptionHelper.ExceptionDisplayHandler(location, mInfo, theAction);

        case HandlerType.DisplayOverlay_Background:
          return () => BackgroundTaskWithDisplayHandler(location, mInfo, theAction);

        case HandlerType.DisplayOverlay_UI:
          // The delegate was fixed at construction by asyncEvents; if that one is null, the
          // returned action does nothing and no error can be shown.
          return () => { (mAsyncEvents ? mUiThreadHandlerAsync : mUiThreadHandlerSync)?.Invoke(() => ExceptionHelper.ExceptionDisplayHandler(location, mInfo, theAction)); };

        default:
          // An unlisted handler type throws from Get itself, before any action runs, except in the
          // generic wrappers, where Get is only reached when the wrapper is called.
          throw new NotImplementedException();
      }
    }

    public void Invoke(Action theAction, ConditionLocations location, HandlerType? handlerTypeOverride = null)
    {
      Get(theAction, location, handlerTypeOverride).Invoke();
    }

    public Action<T> Get<T>(Action<T> theAction, ConditionLocations location, HandlerType? handlerTypeOverride = null)
    {
      // The argument is captured in a parameterless action, and Get runs at call time; the
      // two-argument overload below follows the same pattern.
      return (T obj) => Get(() => theAction(obj), location, handlerTypeOverride).Invoke();
    }

    public Action<T1, T2> Get<T1, T2>(Action<T1, T2> theAction, ConditionLocations location, HandlerType? handlerTypeOverride = null)
    {
      return (T1 obj1, T2 obj2) => Get(() => theAction(obj1, obj2), location, handlerTypeOverride).Invoke();
    }

    /// <summary>
    /// Returns once the task is queued, so the caller cannot tell when the action ends; failures
    /// surface only through the overlay and exceptionCallback.
    /// </summary>
    public static void BackgroundTaskWithDisplayHandler(ConditionLocations location, IDisplayManagerBase info, Action action, Action exceptionCallback = null)
    {
        Task.Run(() =>
        {
            ExceptionHelper.ExceptionDisplayHandler(location, info, action, exceptionCallback);
        });
    }

    /// <summary>
    /// Like BackgroundTaskWithDisplayHandler, but a failure reaches errorCallback as a
    /// ConditionInfo instead of opening an overlay.
    /// </summary>
    public static void BackgroundTaskWithErrorCallback(ConditionLocations location, Action<ConditionInfo> errorCallback, Action action)
    {
      Task.Run(() =>
      {
        ExceptionHelper.ExceptionHandlerErrorCallback(location, errorCallback, action);
      });
    }
  }
}
