/*
 * Walks a user through a chain of on-screen prompts that fill in the settings for joining a
 * service: credential type, a badge or a user name and password, connection layer, host, port,
 * optional HTTPS paths, and finally an optional time-sync step. Each prompt launches a view model
 * whose response handler updates the shared JoinServiceInfo and then launches the next prompt, so
 * control moves forward through these callbacks rather than through return values. Start must be
 * called first to store the completion callback. Finish hands back either the filled object with a
 * success condition or null with the reason, then clears the callback. Subclasses can replace the
 * password prompt and enable time sync through the virtual members.
 */
using Common;
using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using GuiShared.ViewModels;

namespace GuiShared.ServiceInterface
{
    public class DeviceJoinServiceInfoEntryProcess
    {
        /// <summary>
        /// Set to true only when the user picks the advanced HTTPS button; while false, both path
        /// prompts are skipped and both paths are reset to null.
        /// </summary>
        private bool mHttpsAdvancedMode = false;
        /// <summary>
        /// Holds the completion callback between Start and Finish; a non-null value means a run is
        /// in progress, which is how Start rejects a second run.
        /// </summary>
        private Action<JoinServiceInfo, ConditionInfo> mCallback;
        private readonly IDisplayManagerBase mInfo;
        /// <summary>
        /// One object is edited in place by every step and is what Finish returns on success; when
        /// the caller passes initialValues, that same instance is the one modified, even on a
        /// cancelled run.
        /// </summary>
        private readonly JoinServiceInfo mJoinServiceInfo;
        private readonly bool mSupportsTcpLayerConnection;

        public DeviceJoinServiceInfoEntryProcess(JoinServiceInfo initialValues, IDisplayManagerBase info, bool supportsTcpLayerConnection)
        {
            mInfo = info;
                mSupportsTcpLayerConnection = supportsTcpLayerConnection;
            // With no initial values the prompts start from the localhost name and port 59008,
            // which then appear as the prefilled host and port.
            mJoinServiceInfo = initialValues ?? new JoinServiceInfo(new ToolControlSystem.Wcf.ServiceConnectionParameters(ServiceConnectionParameters.LocalhostStr, 59008, false, null, null), "");
        }

        /// <summary>
        /// Throws INVALID_SEQUENCE while a run is in progress. Because Finish clears the callback
        /// only after invoking it, calling Start from inside the callback also throws.
        /// </summary>
        public void Start(Action<JoinServiceInfo, ConditionInfo> callback)
        {
            if (mCallback == null)
            {
                mCallback = callback;
                PromptUserToPickCredentialType();
            }
            else
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.INVALID_SEQUENCE, ConditionLocations.DEVICE_JOIN_SERVICE_INFO_ENTRY));
            }
        }

        private void Finish(JoinServiceInfo results, ConditionInfo reason)
        {
            // A null result is logged as cancelled.
            Log.Write("Results: " + (results?.LogInfo() ?? "cancelled"));
            mCallback?.Invoke(results, reason);
            // Clearing afterwards makes any later Finish call skip the callback and lets Start be
            // called again.
            mCallback = null;
        }

        private void PromptUserToPickCredentialType()
        {
            // In auto DB recovery mode a recovery notice line is put before the question. The
            // handler receives a bool, and true selects badge credentials.
            new DialogOverlayVM(((mJoinServiceInfo.IsAutoDbRecoveryMode ? GUIStrings.DbRecoveryMode + "\n" : string.Empty) + GUIStrings.CredentialTypeSelect), mInfo, OnCredentialTypeResponse, GUIStrings.Badge, GUIStrings.UserName + " / " + GUIStrings.Password, 0, false, false).Launch();
        }

        private void OnCredentialTypeResponse(bool useBadge)
        {
            // Each branch clears the other credential's fields so the returned object carries only
            // the chosen kind; for badge both the user name and the hashed login are cleared.
            if (useBadge)
            {
                mJoinServiceInfo.CredentialType = AuthenticationCredentialTypes.BADGE;
                mJoinServiceInfo.UserNameCredential = null;
                mJoinServiceInfo.HashedUserLogin = null;
                PromptUserForBadgeScan();
            }
            else
            {
                mJoinServiceInfo.CredentialType = AuthenticationCredentialTypes.USER_LOGIN_CREDENTIALS;
                mJoinServiceInfo.BadgeCredential = null;
                PromptUserForUserName();
            }
        }

        private void PromptUserForBadgeScan()
        {
            new UserScanRequestVM(GUIStrings.ScanBadge, OnUserBadgeResponse, mInfo).Launch();
        }

        private void OnUserBadgeResponse(string badge)
        {
            // Null, empty or whitespace-only badge input ends the run with
            // AUTHENTICATION_MANUALLY_CLOSED instead of prompting again.
            if (!string.IsNullOrWhiteSpace(badge))
            {
                mJoinServiceInfo.BadgeCredential = badge;
                PromptUserToPickLayerType();
            }
            else
            {
                Finish(null, new ConditionInfo(ConditionCodes.AUTHENTICATION_MANUALLY_CLOSED, ConditionLocations.DEVICE_PERSISTANT_CONFIG_ENTRY_PROCESS_ON_USER_BADGE_RESPONSE));
            }
        }

        private void PromptUserForUserName()
        {
            // Prefills any user name already on the object and attaches CannotBeBlankValidator to
            // reject blank entries.
            new TouchScreenKeyboardOverlayVM(mInfo, TouchScreenKeyboardKeySets.FullKeyboard, GUIStrings.EnterUserName, mJoinServiceInfo.UserNameCredential, OnUserNameResponse, 55, CannotBeBlankValidator).Launch();
        }

        private bool CannotBeBlankValidator(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        private void OnUserNameResponse(string userName)
        {
            // Null means the keyboard was cancelled, which ends the run with CANCEL_PRESSED.
            if (userName != null)
            {
                mJoinServiceInfo.UserNameCredential = userName;
                PromptUserForPassword(OnPasswordResponse, mInfo);
            }
            else
            {
                Finish(null, new ConditionInfo(ConditionCodes.CANCEL_PRESSED, ConditionLocations.DEVICE_PERSISTANT_CONFIG_ENTRY_PROCESS_ON_USER_NAME_RESPONSE));
            }
        }

        /// <summary>
        /// Virtual so a subclass can replace the password entry UI; it must call the callback with
        /// the entered text, or with null to step back to the user name prompt.
        /// </summary>
        protected virtual void PromptUserForPassword(Action<string> callback, IDisplayManagerBase info)
        {
            new TouchScreenKeyboardOverlayVM(info, TouchScreenKeyboardKeySets.FullKeyboard, GUIStrings.PasswordEnter, string.Empty, callback, true, 256).Launch();
        }

        private void OnPasswordResponse(string pass)
        {
            if (pass != null)
            {
                // Only the salted hash, made with the shared public salt, is stored; the plain
                // password is not kept on the object.
                mJoinServiceInfo.HashedUserLogin = SaltedHasher.GetHash(pass, WcfAuthenticationInfo.PublicSalt);
                PromptUserToPickLayerType();
            }
            else
            {
                // Cancelling the password steps back to the user name prompt instead of ending the
                // run.
                PromptUserForUserName();
            }
        }

        private void PromptUserToPickLayerType()
        {
            // In auto DB recovery mode with already valid connection parameters, the existing
            // layer, host, port and paths are kept and the flow jumps straight to the time-server
            // step.
            if (mJoinServiceInfo.IsAutoDbRecoveryMode && mJoinServiceInfo.ServiceConnectionParams.IsValid())
            {
                Log.Write("Skipping user prompts to pick layer, url, & port (auto db recovery mode)");
                OnServiceInfoAcquired();
                return;
            }

            // Reset on every visit so an advanced choice from an earlier pass does not carry over.
            mHttpsAdvancedMode = false;
            List<ScreenObjectSelectorDisplay> btns = new List<ScreenObjectSelectorDisplay>();

            // Example: with TCP support the dialog shows three buttons (TCP, HTTPS normal, HTTPS
            // advanced); without it only the two HTTPS buttons appear.
            if(mSupportsTcpLayerConnection)
            {
                btns.Add(new ScreenObjectSelectorDisplay(GUIStrings.Tcp + " (" + GUIStrings.Default + ")", () => OnConnectionLayerResponse(true), mInfo));
            }

            btns.Add(new ScreenObjectSelectorDisplay(GUIStrings.Https + " (" + GUIStrings.Normal + ")", () => OnConnectionLayerResponse(false), mInfo));
            btns.Add(new ScreenObjectSelectorDisplay(GUIStrings.Https + " (" + GUIStrings.AdvancedMode + ")", () =>
            {
                mHttpsAdvancedMode = true;
                OnConnectionLayerResponse(false);
            }, mInfo));

            new DialogMultiButtonVM(mInfo, GUIStrings.Select ?? "", btns).Launch();
        }

        private void OnConnectionLayerResponse(bool useTcp)
        {
            // The layer choice is stored as the single UseHttps flag, so TCP means UseHttps is
            // false.
            mJoinServiceInfo.ServiceConnectionParams.UseHttps = !useTcp;
            PromptUserForServiceHost();
        }

        private void PromptUserForServiceHost()
        {
            // Prefills the current host and attaches ComputerNameValidator to the entry.
            new TouchScreenKeyboardOverlayVM(mInfo, TouchScreenKeyboardKeySets.FullKeyboard, GUIStrings.ServiceHostEnter, mJoinServiceInfo.ServiceConnectionParams.ComputerName, OnServiceHostResponse, 256, ServiceConnectionParameters.ComputerNameValidator).Launch();

        }

        private void OnServiceHostResponse(string computerName)
        {
            if (computerName != null)
            {
                mJoinServiceInfo.ServiceConnectionParams.ComputerName = computerName;
                PromptUserForPort();
            }
            else
            {
                Finish(null, new ConditionInfo(ConditionCodes.CANCEL_PRESSED, ConditionLocations.DEVICE_PERSISTANT_CONFIG_ENTRY_PROCESS_ON_SERVICE_HOST_RESPONSE));
            }
        }

        private void PromptUserForPort()
        {
            // Shows the current port as text on the ten-key pad, with PortValidator attached.
            new TouchScreenKeyboardOverlayVM(mInfo, TouchScreenKeyboardKeySets.TenKey, GUIStrings.ServicePortEnter, mJoinServiceInfo.ServiceConnectionParams.Port.ToString(), OnPortResponse, 5, ServiceConnectionParameters.PortValidator).Launch();
        }

        private void OnPortResponse(string port)
        {
            if (port != null)
            {
                mJoinServiceInfo.ServiceConnectionParams.Port = int.Parse(port);
                PromptUserToOverrideHttpsServicePath();
            }
            else
            {
                // Cancelling the port steps back to the host prompt rather than ending the run.
                PromptUserForServiceHost();
            }
        }

        private void PromptUserToOverrideHttpsServicePath()
        {
            // In TCP mode or normal HTTPS mode the flag is false, so the service path is reset to
            // its default without asking.
            if(!mHttpsAdvancedMode)
            {
                OverrideHttpsServicePath(true);
                return;
            }

            new DialogOverlayVM(GUIStrings.Select + ": " + GUIStrings.HttpsServicePath, mInfo, OverrideHttpsServicePath, GUIStrings.Default, GUIStrings.Custom).Launch();
        }

        private void OverrideHttpsServicePath(bool useDefault)
        {
            if (useDefault)
            {
                // Null stores the default path; the streaming path below is handled the same way.
                mJoinServiceInfo.ServiceConnectionParams.HttpsServicePath = null;
                PromptUserToOverrideHttpsStreamingPath();
            }
            else
            {
                PromptUserForHttpsServicePath();
            }
        }

        private void PromptUserForHttpsServicePath()
        {
            // Custom service path entry; cancelling here ends the whole run rather than returning
            // to the default/custom choice.
            new TouchScreenKeyboardOverlayVM(mInfo, TouchScreenKeyboardKeySets.FullKeyboard, GUIStrings.HttpsServicePath, mJoinServiceInfo.ServiceConnectionParams.HttpsServicePath, httpsPath =>
            {
                if (httpsPath != null)
                {

                    mJoinServiceInfo.ServiceConnectionParams.HttpsServicePath = httpsPath;
                    PromptUserToOverrideHttpsStreamingPath();
                }
                else
                {
                    Finish(null, new ConditionInfo(ConditionCodes.CANCEL_PRESSED, ConditionLocations.DEVICE_PERSISTENT_CONFIG_ENTRY_PROCESS_OVERRIDE_HTTPS_SERVICE_PATH));
                }

            }, 256, ServiceConnectionParameters.HttpsPathValidator).Launch();
        }

        private void PromptUserToOverrideHttpsStreamingPath()
        {
            if(!mHttpsAdvancedMode)
            {
                OverrideHttpsStreamingPath(true);
                return;
            }

            new DialogOverlayVM(GUIStrings.Select + ": " + GUIStrings.HttpsStreamingPath, mInfo, OverrideHttpsStreamingPath, GUIStrings.Default, GUIStrings.Custom).Launch();

        }

        private void OverrideHttpsStreamingPath(bool useDefault)
        {
            if (useDefault)
            {
                mJoinServiceInfo.ServiceConnectionParams.HttpsStreamingPath = null;
                OnServiceInfoAcquired();
            }
            else
            {
                PromptUserForHttpsStreamingPath();
            }
        }

        private void PromptUserForHttpsStreamingPath()
        {
            // The validator checks the streaming path together with the service path chosen in the
            // previous step, which is null if the default was kept.
            new TouchScreenKeyboardOverlayVM(mInfo, TouchScreenKeyboardKeySets.FullKeyboard, GUIStrings.HttpsStreamingPath, mJoinServiceInfo.ServiceConnectionParams.HttpsStreamingPath, httpsPath =>
            {
                if (httpsPath != null)
                {

                    mJoinServiceInfo.ServiceConnectionParams.HttpsStreamingPath = httpsPath;
                    OnServiceInfoAcquired();
                }
                else
                {
                    Finish(null, new ConditionInfo(ConditionCodes.CANCEL_PRESSED, ConditionLocations.DEVICE_PERSISTENT_CONFIG_ENTRY_PROCESS_OVERRIDE_HTTPS_STREAM_PATH));
                }

            }, 256, streamPath => ServiceConnectionParameters.HttpsPathsValidator(mJoinServiceInfo.ServiceConnectionParams.HttpsServicePath, streamPath)).Launch();
        }

        /// <summary>
        /// Common entry into the final stage, reached from the recovery-mode shortcut and from both
        /// streaming path outcomes.
        /// </summary>
        private void OnServiceInfoAcquired()
        {
            PromptForTimeServer();
        }

        private void PromptForTimeServer()
        {
            // Time sync is not offered when the host is a local IP address or when
            // SupportsTimeSync is false, as it is in this base class; the run then succeeds
            // without any time-server check.
            if (NetworkHelper.IsLocalIpAddress(mJoinServiceInfo.ServiceConnectionParams.ComputerName) ||
                !SupportsTimeSync())
            {
                Log.Write("Using server for time sync not valid, continuing");
                Finish(mJoinServiceInfo, new ConditionInfo(ConditionCodes.SUCCESS, ConditionLocations.DEVICE_PERSISTANT_CONFIG_ENTRY_PROCESS_PROMPT_FOR_TIMESERVER));
                return;
            }

            Log.Write("Checking if service provides a time server at " + mJoinServiceInfo.ServiceConnectionParams.ComputerName);

            // The lookup runs inside a please-wait view model. An exception and a null time both
            // count as no time server and end in success; only a returned time leads to the
            // elevation prompt.
            new PleaseWaitVM(() =>
            {
                DateTime? timeSyncConfigured;
                try
                {
                    timeSyncConfigured = TimeServerHelper.GetTimeServerTime(mJoinServiceInfo.ServiceConnectionParams.ComputerName);
                }
                catch (Exception ex)
                {
                    Log.Write("PromptForTimeServer: GetTimeServerTime returned an unexpected error so assuming the service is not configured as a time server.  " + ex.Message);
                    Finish(mJoinServiceInfo, new ConditionInfo(ConditionCodes.SUCCESS, ConditionLocations.DEVICE_PERSISTANT_CONFIG_ENTRY_PROCESS_PROMPT_FOR_TIMESERVER));
                    return;
                }

                if (!timeSyncConfigured.HasValue)
                {
                    Log.Write("Time sync server not configured");
                    Finish(mJoinServiceInfo, new ConditionInfo(ConditionCodes.SUCCESS, ConditionLocations.DEVICE_PERSISTANT_CONFIG_ENTRY_PROCESS_PROMPT_FOR_TIMESERVER));
                }
                else
                {
                    Log.Write("Prompting user if they would like to elevate to make the service url a time server for this device");
                    new DialogOverlayVM(GUIStrings.SyncDeviceTimeToService + "\n(🛡" + GUIStrings.Elevated + ")", mInfo, OnTimeServerResponse).Launch();
                }
            }, GUIStrings.CheckingFor + ": " + GUIStrings.TimeServer, mInfo, ConditionLocations.DEVICE_PERSISTENT_CONFIG_ENTRY_START_ABOUT_TO_CHECK_FOR_TIME_SERVER, null, true, () =>
            {
                // This action also finishes with success, under its own condition location; if
                // Finish has already run, the cleared callback means nothing is invoked a second
                // time.
                Finish(mJoinServiceInfo, new ConditionInfo(ConditionCodes.SUCCESS, ConditionLocations.DEVICE_PERSISTENT_CONFIG_ENTRY_START_ABOUT_TO_CHECK_FOR_TIME_SERVER));
            }).Launch();
        }

        /// <summary>
        /// Hook for subclasses to apply the accepted time server; it does nothing here.
        /// </summary>
        protected virtual void ConfigureTimeSync(JoinServiceInfo joinInfo) 
        {
        }

        /// <summary>
        /// Returns false here, so a plain instance never reaches the time-server check.
        /// </summary>
        protected virtual bool SupportsTimeSync()
        {
            return false;
        }

        private void OnTimeServerResponse(bool useService)
        {
            // If the wrapper reports a condition through its error callback, the run ends with a
            // null result and that condition; otherwise it succeeds whether or not the user
            // accepted.
            ExceptionHelper.ExceptionHandlerErrorCallback(ConditionLocations.DEVICE_PERSISTENT_CONFIG_ENTRY_ON_PROMPT_FOR_TIMESERVER_RESPONSE, e => Finish(null, e), () =>
            {
                if (useService)
                {
                    ConfigureTimeSync(mJoinServiceInfo);
                }

                Finish(mJoinServiceInfo, new ConditionInfo(ConditionCodes.SUCCESS, ConditionLocations.DEVICE_PERSISTENT_CONFIG_ENTRY_ON_PROMPT_FOR_TIMESERVER_RESPONSE));
            });
        }
    }
}
