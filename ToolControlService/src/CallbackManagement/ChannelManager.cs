/*
 * Wraps one WCF callback channel for either a device or an admin. Updates go to the
 * ICallbackRetriever, which later calls SendCallback to invoke the matching delegate on the
 * channel. Send failures become ToolControlException-style errors. When the channel closes or
 * faults, the manager unhooks its handlers and removes itself from its list manager.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Common;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackManagement
{
    public class ChannelManager
    {
        #region Protected Fields

        protected readonly ICommunicationObject mCallbackChannel;
        protected readonly ICallbackRetriever mCallbackRetriever;
        protected readonly IChannelListManager mListManager;
        protected readonly bool mIsDeviceChannel;

        #endregion Protected Fields

        #region Public Constructors

        public ChannelManager(ICommunicationObject callbackChannel, IChannelListManager listManager,
            ICallbackRetriever callbackRetriever, bool isDeviceChannel)
        {
            mIsDeviceChannel = isDeviceChannel;
            mCallbackRetriever = callbackRetriever;
            // Links the retriever back to this manager, so its queued updates come back through
            // SendCallback.
            mCallbackRetriever.CallbackChannel = this;
            mListManager = listManager;

            // Null for test locations
            if (callbackChannel != null)
            {
                callbackChannel.Closed += OnCallbackChannelClosed;
                callbackChannel.Faulted += OnCallbackChannelFaulted;
            }
            // A null channel makes every SendCallback fail with CallbackFailure, because the state
            // check below yields null rather than Opened.
            mCallbackChannel = callbackChannel;
        }

        #endregion Public Constructors

        #region Public Methods

        public void AddCallback(ICallbackUpdate callback)
        {
            mCallbackRetriever.AddCallback(callback);
        }

        public void ExecuteCallback(ICallbackUpdate callback)
        {
            mCallbackRetriever.ExecuteCallback(callback);
        }

        public void RemoveChannel()
        {
            mListManager.RemoveChannel(this);
        }

        public void SendCallback(ICallbackUpdate callback)
        {
            if (mCallbackChannel?.State == CommunicationState.Opened)
            {
                try
                {
                    // The device flag picks which delegate the update supplies and which callback
                    // interface the channel is cast to.
                    if (mIsDeviceChannel)
                    {
                        callback.GetDeviceUpdate()(mCallbackChannel as IDeviceServiceCallback);
                    }
                    else
                    {
                        callback.GetAdminUpdate()(mCallbackChannel as IAdminClientServiceCallback);
                    }
                }
                catch (FaultException<CustomFault> fe)
                {
                    Log.Write(Log.Type.Error, $"Failed: {callback.LogInfo()}; Details: {fe.Detail.GetConditionForLog()}");

                    // A fault that reports validation errors and carries a list becomes a
                    // validation exception. Any other fault keeps its own condition.
                    if (fe.Detail.Condition.Condition == ConditionCodes.ValidationErrors && fe.Detail.ValidationErrors != null)
                    {
                        throw new ToolControlValidationException(fe.Detail.Condition.Location, 
                            fe.Detail.ValidationErrors.ToList());
                    }
                    throw new ToolControlException(fe.Detail.Condition, null);
                }
                catch (Exception e)
                {
                    // Only non-fault failures abort the channel. A catch clause does not handle
                    // exceptions thrown by a sibling catch, so the exceptions raised in the fault
                    // handler above leave without an abort.
                    Log.Write(Log.Type.Error, $"Failed to execute callback: {callback.LogInfo()}; Ex: {e}");
                    try
                    {
                        mCallbackChannel.Abort();
                    }
                    catch (Exception)
                    {
                        Log.Write("Unable to abort callback channel.");
                    }
                    // The underlying exception's message goes into the condition text, and the
                    // channel is reported as an unhandled exception from the callback service.
                    throw new ToolControlException(new ConditionInfo(
                        ConditionCodes.UnhandledException, ConditionLocations.fCallbackService, e.Message), null);
                }
            }
            else
            {
                throw new ToolControlException(new ConditionInfo(
                    ConditionCodes.CallbackFailure, ConditionLocations.fCallbackService, null), null);
            }
        }

        #endregion Public Methods

        #region Protected Methods

        protected void OnCallbackChannelClosed(object sender, EventArgs e)
        {
            Log.Write("Channel closed");
            var communicationObject = sender as ICommunicationObject;
            if (communicationObject == null)
            {
                return;
            }

            // Both handlers are removed, so a later Closed or Faulted event on the same object
            // does not remove the channel a second time.
            communicationObject.Closed -= OnCallbackChannelClosed;
            communicationObject.Faulted -= OnCallbackChannelFaulted;
            RemoveChannel();
        }

        protected void OnCallbackChannelFaulted(object sender, EventArgs e)
        {
            Log.Write("Channel faulted");
            var communicationObject = sender as ICommunicationObject;
            if (communicationObject == null)
            {
                return;
            }
            communicationObject.Closed -= OnCallbackChannelClosed;
            communicationObject.Faulted -= OnCallbackChannelFaulted;
            RemoveChannel();
            // Aborted after removal, so the faulted channel is torn down and no more updates are
            // queued to it through the list.
            communicationObject.Abort();
        }

        #endregion Protected Methods
    }
}
