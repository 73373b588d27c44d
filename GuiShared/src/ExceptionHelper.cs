/*
 * Runs an action or function inside a catch chain that logs any failure. The failure is then
 * reported either by launching an ErrorMessageOverlayVM or by passing a ConditionInfo to a
 * callback. Catches are tried in order: validation exceptions (display path only),
 * ToolControlException, out-of-memory, then any other exception. Out-of-memory and other
 * exceptions are turned into a condition code tagged with the caller's location.
 */
using System;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using GuiShared.ViewModels;

namespace GuiShared
{
  public static class ExceptionHelper
  {
    public static void ExceptionDisplayHandler(ConditionLocations location, IDisplayManagerBase info, Action action, Action exceptionCallback = null)
    {
      // Adapts the action to a Func<object> that returns null, so both forms share one catch
      // chain.
      ExceptionDisplayHandler<object>(location, info, () => { action(); return null; }, exceptionCallback);
    }
    
    public static T ExceptionDisplayHandler<T>(ConditionLocations location, IDisplayManagerBase info, Func<T> func, Action exceptionCallback = null)
    {
      // This check runs before func is called: T = int gives 0, which is not null, so it throws,
      // while int? or any reference type passes.
      if (default(T) != null) throw new InvalidOperationException($"{nameof(ExceptionDisplayHandler)}<T> requires T to be a nullable type.");

      try
      {
        return func();
      }
      catch (ToolControlValidationException tcve)
      {
        // Validation failures log only the message; the branches below log the whole exception.
        Log.Write(tcve.Message);

        new ErrorMessageOverlayVM(tcve, info, exceptionCallback).Launch();

        return default(T);
      }
      catch (ToolControlException tc)
      {
        Log.Write(tc);
        new ErrorMessageOverlayVM(tc, info, exceptionCallback).Launch();
      }
      catch (OutOfMemoryException oom)
      {
        var condInfo = new ConditionInfo(ConditionCodes.Exception_General_SystemMemory, location);
        Log.Write(Log.Type.ERROR, $"{condInfo.DevInfo()}: {oom}");
        new ErrorMessageOverlayVM(condInfo, info, exceptionCallback).Launch();
      }
      catch (Exception e)
      {
        var condInfo = new ConditionInfo(ConditionCodes.Exception_General, location, e.Message);
        Log.Write(Log.Type.ERROR, $"{condInfo.DevInfo()}: {e}");
        new ErrorMessageOverlayVM(condInfo, info, exceptionCallback).Launch();
      }

      // Each non-validation catch falls through to here; by the check above, default(T) is null.
      return default(T);
    }

    public static string DisplayStringForToolControlException(ToolControlException te)
    {
      return te.Message + " (Ver:9.18.1.0403)";
    }

    public static string DisplayStringForConditionInfo(ConditionInfo info)
    {
      return info.DevInfo() + " (Ver:9.18.1.0403)";
    }    

    public static void ExceptionHandlerErrorCallback(ConditionLocations location, Action<ConditionInfo> errorCallback, Action action)
    {
      try
      {
        action();
      }
      catch (ToolControlException tc)
      {
        Log.Write(tc);
        // The exception's own Condition is passed on, so location is used only in the two branches
        // below.
        errorCallback?.Invoke(tc.Condition);
      }
      catch (OutOfMemoryException oom)
      {
        var cond = new ConditionInfo(ConditionCodes.Exception_General_SystemMemory, location);
        Log.Write(Log.Type.ERROR, $"{cond.DevInfo()}: {oom}");
        errorCallback?.Invoke(cond);
      }
      catch (Exception e)
      {
        var cond = new ConditionInfo(ConditionCodes.Exception_General, location, e.Message);
        Log.Write(Log.Type.ERROR, $"{cond.DevInfo()}: {e}");
        errorCallback?.Invoke(cond);
      }
    }
  }
}
