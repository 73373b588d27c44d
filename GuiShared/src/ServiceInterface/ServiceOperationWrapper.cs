/*
 * Runs service operations and turns their failures into condition codes. TryServiceOp_Exception
 * checks that a service interface exists, runs the operation and converts CustomFault faults into
 * ToolControlException. It retries once after an admin login when allowed, and maps communication,
 * security and socket failures to a ToolControlException carrying a ConditionInfo. TryServiceOp
 * wraps that so it returns a ConditionInfo instead of throwing. TryCallbackRequest goes the other
 * way: it reports a condition to a callback and rethrows as FaultException<CustomFault>.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Security;
using Common;
using Database;
using Database.ChangeLogging;
using Database.Update;
using Common.EventAggregator;
using System.Data.SQLite;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    public class ServiceOperationWrapper
    {
        /// <summary>
        /// May be null. The generic method reads it with null-conditional access and treats null as
        /// having no service interface and no event aggregator.
        /// </summary>
        protected IDisplayManagerBase mInfo;
        public ServiceOperationWrapper(IDisplayManagerBase info)
        {
            mInfo = info;
        }

        /// <summary>
        /// Catches every Exception and returns it as a ConditionInfo, with Success when nothing
        /// threw. A ToolControlException whose code equals previousResultCode is returned without
        /// logging and without setting validationException. So a caller repeating a known failure
        /// gets the condition but not the validation errors.
        /// </summary>
        public ConditionInfo TryServiceOp(ConditionLocations location, Action operation, out ToolControlValidationException validationException, ConditionCodes previousResultCode = ConditionCodes.Success, bool skipAdminLogin = false, bool throwIfNoInterface = true)
        {
            validationException = null;
            try
            {
                TryServiceOp_Exception(location, operation, skipAdminLogin, throwIfNoInterface);
            }
            catch (ToolControlException tce)
            {
                if (tce.Condition.Condition != previousResultCode)
                {
                    Log.Write(tce.Condition.DevInfo());
                    ToolControlValidationException validationEx = tce as ToolControlValidationException;
                    if (validationEx != null)
                    {
                        Log.Write(validationEx.Message);
                        validationException = validationEx;
                    }
                }
                // Returns the exception's own condition, whose location may differ from the
                // location argument.
                return tce.Condition;
            }
            catch (SQLiteException sqlex)
            {
                // SQLite failures get SqliteError. Every other non-ToolControl exception falls to
                // GeneralGuiError carrying the exception message.
                Log.Write(sqlex);
                return new ConditionInfo(ConditionCodes.SqliteError, location, sqlex.Message);
            }
            catch (Exception e)
            {
                Log.Write(e);
                return new ConditionInfo(ConditionCodes.GeneralGuiError, location, e.Message);
            }

            return new ConditionInfo(ConditionCodes.Success, location);
        }

        /// <summary>
        /// Adapts an Action to the generic overload by returning a null object, so both overloads
        /// share one set of exception handling.
        /// </summary>
        public void TryServiceOp_Exception(ConditionLocations location, Action operation, bool skipAdminLogin = false, bool throwIfNoInterface = true)
        {
            TryServiceOp_Exception(location, () =>
            {
                operation();
                return (object)null;
            }, skipAdminLogin, throwIfNoInterface);
        }

        /// <summary>
        /// The base wrapper cannot prompt, so returning false makes the admin-login path rethrow
        /// the original exception. An override that returns true triggers one retry.
        /// </summary>
        protected virtual bool HandleAdminLoginRequired()
        {
            Log.Write(Log.Type.Important, "Admin login not supported");
            return false;
        }

        /// <summary>
        /// Exceptions not caught here propagate unchanged, and ToolControlException is rethrown.
        /// Every other caught failure only sets conditionCode and extendedMessage, then falls
        /// through to the single throw after the try.
        /// </summary>
        public T TryServiceOp_Exception<T>(ConditionLocations location, Func<T> operation, bool skipAdminLogin = false, bool throwIfNoInterface = true)
        {
            var eventAggregator = mInfo?.EventManager;
            var conditionCode = ConditionCodes.Success;
            string extendedMessage = null;

            // When throwIfNoInterface is false, the operation runs even without a service
            // interface. When it is true and the interface is missing, the operation is never
            // called.
            if (throwIfNoInterface && mInfo?.ServiceInterface == null)
            {
                conditionCode = ConditionCodes.ServiceConnectionRequired;
                extendedMessage = GUIStrings.ServiceConnectionRequired;
            }
            else
            {
                try
                {
                    // CustomFault faults are converted inside this call, so they arrive at the
                    // ToolControlException catch below.
                    return FaultExceptionToToolControlWrapper(operation);
                }
                catch (ToolControlException tce)
                {
                    // A prompt needs all three conditions: skipAdminLogin is false, the code is
                    // AdminLoginRequired, and the GUI type supports the prompt. A null mInfo
                    // counts as not supported.
                    if (skipAdminLogin == false && tce.Condition.Condition == ConditionCodes.AdminLoginRequired && (mInfo?.GuiType.SupportsAutoAdminLoginPrompt() ?? false))
                    {
                        Log.Write("Service call requires Admin Login ... Prompting user");
                        if (HandleAdminLoginRequired())
                        {
                            // The retry passes skipAdminLogin true, so a second AdminLoginRequired
                            // is rethrown instead of prompting again. throwIfNoInterface falls
                            // back to its default of true.
                            return TryServiceOp_Exception(location, operation, true);
                        }
                        else
                        {
                            Log.Write("Admin login failed or was cancelled");
                            throw;
                        }
                    }
                    // Any other ToolControlException, including validation exceptions, is rethrown
                    // unchanged.
                    throw;
                }
                catch (OperationCanceledException ocex)
                {
                    Log.Write(ocex);
                    conditionCode = ConditionCodes.RequestCanceled;
                }
                catch (TimeoutException)
                {
                    conditionCode = ConditionCodes.WcfTimeoutMsgExpired;
                }
                catch (InvalidOperationException ioex) // can occur if SSL is setup wrong on their end or a cert not trusted
                {
                    Log.Write(ioex);
                    conditionCode = ConditionCodes.TransportSslError;
                    // The extended message is chosen by searching the whole ToString output, which
                    // includes inner exceptions and the stack trace, for the status-code phrase.
                    if (ioex.ToString().Contains("The server returned status code"))
                        extendedMessage = "Probable incompatible binding configuration. Verify HttpsNETEndpointEnabled is true.";
                    else
                        extendedMessage = "Probable SSL certificate problem ... send log files to Dortatro Engineering for analysis.";
                }
                catch (UriFormatException uriEx)
                {
                    Log.Write(uriEx);
                    conditionCode = ConditionCodes.ProbableIpAddressError;
                }
                catch (SecurityNegotiationException secEx)
                {
                    Log.Write(secEx);
                    conditionCode = ConditionCodes.ServiceCertificateFailure;
                }
                catch (MessageSecurityException msgEx)
                {
                    Log.Write(msgEx);
                    conditionCode = ConditionCodes.WcfSecurityFailure;

                }
                catch (EndpointNotFoundException epex)
                {
                    // When the inner exception is a SocketException, its ErrorCode picks the
                    // condition. An unlisted code keeps its number as the extended message: a code
                    // of 12345 gives WcfResponseError with "12345". Without a socket inner
                    // exception the result is GeneralCommunicationsError.
                    SocketException socketEx = epex.InnerException as SocketException;
                    if (socketEx != null)
                    {
                        int code = socketEx.ErrorCode;
                        if (code == 11001) // address not found
                            conditionCode = ConditionCodes.AddressNotFound;
                        else if (code == 10061) // no server listening on port
                            conditionCode = ConditionCodes.WcfServiceNotRunning;
                        else if (code == 11004)
                            conditionCode = ConditionCodes.CannotReachHost;
                        else
                        {
                            Log.Write(epex);
                            extendedMessage = code.ToString();
                            conditionCode = ConditionCodes.WcfResponseError;
                        }
                    }
                    else
                    {
                        Log.Write(epex);
                        conditionCode = ConditionCodes.GeneralCommunicationsError;
                    }
                }
                catch (CommunicationObjectFaultedException)
                {
                    // The faulted, aborted and protocol exceptions all share WcfConnectionProblem
                    // and keep the exception type name as the extended message. Each publishes
                    // ServiceConnectionFaultedEvent with an empty payload object, and the publish
                    // is skipped when there is no event aggregator.
                    conditionCode = ConditionCodes.WcfConnectionProblem;
                    extendedMessage = "CommunicationObjectFaultedException";

                    eventAggregator?.GetEvent<GuiShared.Events.ServiceConnectionFaultedEvent>().Publish(new object());
                }
                catch (CommunicationObjectAbortedException)
                {
                    conditionCode = ConditionCodes.WcfConnectionProblem;
                    extendedMessage = "CommunicationObjectAbortedException";

                    eventAggregator?.GetEvent<GuiShared.Events.ServiceConnectionFaultedEvent>().Publish(new object());
                }
                catch (ProtocolException)
                {
                    conditionCode = ConditionCodes.WcfConnectionProblem;
                    extendedMessage = "ProtocolException";

                    eventAggregator?.GetEvent<GuiShared.Events.ServiceConnectionFaultedEvent>().Publish(new object());
                }
                catch (ServerTooBusyException serverEx)
                {
                    Log.Write(serverEx);
                    conditionCode = ConditionCodes.ServerTooBusyException;
                }
                catch (CommunicationException commEx) // MUST COME AFTER SPECIFIC COMM EXCEPTIONS!
                {
                    Log.Write(commEx);
                    // Only socket code 10054 gets its own condition here. Everything else is
                    // IOError, with the socket code as the extended message when a SocketException
                    // is present.
                    SocketException socketEx = commEx.InnerException as SocketException;
                    if (socketEx != null)
                    {
                        int code = socketEx.ErrorCode;
                        Log.Write($"Communication Exception with Inner SocketException, error code {code}");
                        if (code == 10054)
                            conditionCode = ConditionCodes.WcfServerShutDown;
                        else
                        {
                            extendedMessage = code.ToString();
                            conditionCode = ConditionCodes.IOError;
                        }
                    }
                    else
                        conditionCode = ConditionCodes.IOError;
                }
            }
            // Reached only when the interface check failed or a caught communication error was
            // mapped. The condition carries the caller's location.
            throw new ToolControlException(new ConditionInfo(conditionCode, location, extendedMessage));
        }

        /// <summary>
        /// Runs an action and reports its outcome to an optional callback, converting failures into
        /// FaultException&lt;CustomFault&gt;. Success is reported with ConditionLocations.Wcf
        /// whatever the location argument, which is used only for unexpected exceptions. The
        /// callback is always invoked before the exception leaves.
        /// </summary>
        public void TryCallbackRequest(ConditionLocations location, Action<ConditionInfo> resultCallback, Action action)
        {
            try
            {
                action();
                resultCallback?.Invoke(new ConditionInfo(ConditionCodes.Success, ConditionLocations.Wcf));
            }
            catch (FaultException<CustomFault> fe)
            {
                // A fault already in CustomFault form is reported and rethrown as is.
                resultCallback?.Invoke(fe.Detail.Condition);
                throw;
            }
            catch (ToolControlValidationException tcex)
            {
                // This catch has to come before the ToolControlException catch, because validation
                // exceptions are ToolControlExceptions too. Only this path copies validation
                // errors into the fault.
                Log.Write(tcex);
                resultCallback?.Invoke(tcex.Condition);
                throw new FaultException<CustomFault>(new CustomFault(tcex.Condition, tcex.ValidationErrors.ToArray()));
            }
            catch (ToolControlException tce)
            {
                Log.Write(tce);
                resultCallback?.Invoke(tce.Condition);
                throw new FaultException<CustomFault>(new CustomFault(tce.Condition, null));
            }
            catch (Exception ex)
            {
                var tce = new ToolControlException(new ConditionInfo(ConditionCodes.GeneralGuiError, location, ex.Message), ex);
                Log.Write(tce);
                resultCallback?.Invoke(tce.Condition);
                throw new FaultException<CustomFault>(new CustomFault(tce.Condition, null));
            }
        }

        /// <summary>
        /// Adapts an Action to the generic converter by returning a null object.
        /// </summary>
        public static void FaultExceptionToToolControlWrapper(Action action)
        {
            FaultExceptionToToolControlWrapper(() =>
            {
                action();
                return (object)null;
            });
        }

        public static T FaultExceptionToToolControlWrapper<T>(Func<T> operation)
        {
            try
            {
                return operation();
            }
            catch (FaultException<CustomFault> fe)
            {
                // A SystemException fault with a non-null error array becomes a
                // ToolControlValidationException at the fault's location. Any other CustomFault
                // becomes a plain ToolControlException with the fault's condition. Other
                // exceptions, including faults without CustomFault detail, propagate unchanged.
                if (fe.Detail.Condition.Condition == ConditionCodes.SystemException &&
                    fe.Detail.ValidationErrors != null)
                {
                    throw new ToolControlValidationException(fe.Detail.Condition.Location, fe.Detail.ValidationErrors.ToList());
                }
                else
                {
                    throw new ToolControlException(fe.Detail.Condition, null);
                }
            }
        }
    }
}
