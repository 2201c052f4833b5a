/*
 * Connects the radio client library to a native host in two directions. Client events for calls,
 * messages, GPS, emergencies and status are sent to the host through function pointers that
 * setCallbacks copies from the startup info. The host's call, PTT, accept and message requests
 * become call context operations. The Call lookups return with the Call's monitor held, so every
 * request path releases it in a finally block. Results reach the host as negative codes from
 * getResult.
 */
using Kenwood.Nxipci;
using Kenwood.Nxipci.CallManagement;
using Kenwood.Nxipci.Data;
using Kenwood.Nxipci.DataServiceManagement;
using System;
using System.Runtime.InteropServices;

public partial class Manager
{
    #region host callbacks
    // The host's callbacks from the startup info, as function pointers; 0 when not set.
    internal long cbRCP;    // call notices (RcpCallback); KenwoodNexedgeStopService(0) sets it to 0
    private long cbRTP;     // a call's audio (RtpCallback)
    private long cbTMP;     // short messages (TmpCallback)
    private long cbLP;      // GPS data and interval answers (LpCallback)
    private long cbNotice;  // status and emergency notices (NoticeCallback)

    /// <summary>
    /// Must run before any event arrives. Until then every pointer is 0, and each notifier silently
    /// skips its callback.
    /// </summary>
    private unsafe void setCallbacks(CKenwoodNexedgeStartupInfo* info)
    {
        this.cbRCP = info->rcpCallback;
        this.cbRTP = info->rtpCallback;
        this.cbTMP = info->tmpCallback;
        this.cbLP = info->lpCallback;
        this.cbNotice = info->noticeCallback;
    }

    /// <summary>
    /// A pointer of 0 gives default(T), which is null for a delegate type. A fresh delegate is
    /// wrapped around the pointer on each call.
    /// </summary>
    private static T callback<T>(long pointer)
    {
        return pointer == 0 ? default(T) : Marshal.GetDelegateForFunctionPointer<T>(new IntPtr(pointer));
    }

    /// <summary>
    /// The native call context is filled on the stack from cc. Its address is valid only while rcp
    /// runs.
    /// </summary>
    private unsafe void notifyCall(CallContext cc)
    {
        RcpCallback rcp = callback<RcpCallback>(this.cbRCP);
        if (rcp != null)
        {
            CKenwoodNexedgeCallContext callContext;
            Module1.initCallContext(&callContext, cc);
            rcp(&callContext);
        }
    }

    /// <summary>
    /// The buffer is pinned only for the duration of the callback. The host receives its length as
    /// a ushort.
    /// </summary>
    internal unsafe void sendAudioToHost(byte[] audio, int callId)
    {
        RtpCallback rtp = callback<RtpCallback>(this.cbRTP);
        if (rtp != null)
        {
            fixed (byte* buffer = audio)
            {
                rtp(buffer, (ushort)audio.Length, callId);
            }
        }
    }

    private void cbVoiceCallReceived(object sender, VoiceCallReceivedEventArgs e)
    {
        CallContext cc = e.CallContext;
        logDebug("Manager: voice call received (callType: {0}, destId: {1})", cc.CallType, cc.DestID);

        // The lookup leaves the Call's monitor entered, so the finally block must exit it.
        Call call = this.getCallByTarget(cc.DestSubscriberType, cc.DestID, this.getVoiceCallType(cc));
        if (call != null)
        {
            try
            {
                call.callContext = cc;
            }
            finally
            {
                System.Threading.Monitor.Exit(call);
            }
        }
        else
        {
            logDebug("Manager: voice call received: no vocoder for the call");
        }

        // The handler is attached even when no Call matched, so the host still receives the state
        // changes of this context.
        cc.StateChanged += this.cbCallStateChanged;
        this.notifyCall(cc);
    }

    private void cbCallStateChanged(object sender, EventArgs e)
    {
        CallContext cc = (CallContext)sender;
        if (cc.IsRemoved)
        {
            // A removed context raises no more useful changes, so the handler is detached here.
            // The notify below still runs once, letting the host see the end of the call.
            cc.StateChanged -= this.cbCallStateChanged;
            this.resetEmergencyCallInfo(cc);
        }

        this.notifyCall(cc);
    }

    private unsafe void cbMessageReceived(object sender, ShortMessageReceivedEventArgs e)
    {
        logDebug("Manager: message received (sourceId: {0}, destId: {1})", e.SourceID, e.DestID);

        TmpCallback tmp = callback<TmpCallback>(this.cbTMP);
        if (tmp != null)
        {
            // The array is one byte longer than the data, so the last byte stays 0. The host
            // therefore receives a zero-terminated string. The last argument is true only when the
            // destination is a unit.
            byte[] text = new byte[e.Data.Length + 1];
            Array.Copy(e.Data, text, e.Data.Length);
            fixed (byte* msg = text)
            {
                tmp(e.SourceID, e.DestID, msg, e.DestSubscriberType == SubscriberType.Unit);
            }
        }
    }

    private unsafe void cbGPSResponseReceived(object sender, GpsDataReceivedEventArgs e)
    {
        logDebug("Manager: gps data received (sourceId: {0})", e.SourceID);

        LpCallback lp = callback<LpCallback>(this.cbLP);
        if (lp != null)
        {
            fixed (byte* data = e.Data)
            {
                // The first argument 0 marks GPS data. The interval is given as 0 because it does
                // not apply here.
                lp(0, e.SourceID, 0, data, e.Data.Length);
            }
        }
    }

    private unsafe void cbGPSIntervalResponseReceive(object sender, GpsIntervalInformationReceivedEventArgs e)
    {
        logDebug("Manager: gps interval received (sourceId: {0}, interval: {1})", e.SourceID, e.Interval);

        LpCallback lp = callback<LpCallback>(this.cbLP);
        if (lp != null)
        {
            // The first argument 1 marks an interval answer, which carries no data bytes.
            lp(1, e.SourceID, e.Interval, null, 0);
        }
    }

    private void cbEmergencyCallReceived(object sender, EmergencyCallReceivedEventArgs e)
    {
        CallContext cc = e.CallContext;
        logDebug("Manager: emergency call received (destId: {0}, voiceCallType: {1})", cc.DestID, e.VoiceCallType);

        this.setEmergencyCallInfo(cc, e.VoiceCallType);

        NoticeCallback notice = callback<NoticeCallback>(this.cbNotice);
        if (notice != null)
        {
            // Notice kind 1 is an emergency. The second argument is the sub-ID when one is set and
            // otherwise the destination ID.
            notice(1, cc.DestSubID ?? cc.DestID, cc.DestID, (int)e.VoiceCallType);
        }
    }

    private void cbStatusReceived(object sender, StatusReceivedEventArgs e)
    {
        logDebug("Manager: status received (sourceId: {0}, status: {1})", e.SourceID, e.Status);

        NoticeCallback notice = callback<NoticeCallback>(this.cbNotice);
        if (notice != null)
        {
            // Notice kind 0 is a status, addressed to this console's ID.
            notice(0, e.SourceID, AppData.getInstance().consoleId, e.Status);
        }
    }
    #endregion

    #region host requests
    public int rcpCallRequest(byte callType, int targetId)
    {
        logDebug("Manager: call request (callType: {0}, targetId: {1})", (CallType)callType, targetId);

        SubscriberType subscriberType;
        if (!getSubscriberType(callType, out subscriberType))
        {
            logDebug("Manager: call request failed (error: invalid call type ({0}))", callType);
            return (int)CReturnCode.ParameterError;
        }

        // The voice call type is passed as 0. If the lookup succeeds, the Call comes back locked.
        Call call = this.getCallByTarget(subscriberType, targetId, 0);
        if (call == null)
        {
            logDebug("Manager: call request failed (error: no call)");
            return -20;
        }

        Kenwood.Nxipci.ReturnCode returnCode;
        try
        {
            CallContext cc = call.callContext;
            bool created = cc == null;
            // An existing context is reused, and OffHook on a ringing one accepts it. Only a new
            // context is created and subscribed here. On a fresh context, OffHook sends "OFFHOOK T
            // id" and moves the context to OffHookingState.
            if (created)
            {
                cc = this._connection.CallAgent.CreateContext(targetId, subscriberType, (CallType)callType);
                cc.StateChanged += this.cbCallStateChanged;
                call.callContext = cc;
            }

            returnCode = cc.OffHook();
            // The Call is closed only when this request created the context. A context that was
            // already attached stays with the Call.
            if (returnCode != Kenwood.Nxipci.ReturnCode.Success && created)
            {
                call.close();
            }
        }
        finally
        {
            System.Threading.Monitor.Exit(call);
        }

        logDebug("Manager: call request: result ({0})", returnCode);

        return getResult(returnCode);
    }

    public int rcpPressPTT(int callId, bool on)
    {
        logDebug("Manager: press ptt: callId ({0}), on ({1})", callId, on);

        Call call = this.findCallById(callId);
        if (call == null)
        {
            logDebug("Manager: press ptt failed (error: call not found)");
            return -20;
        }

        Kenwood.Nxipci.ReturnCode returnCode;
        try
        {
            // The PTT change runs while the Call's monitor is still held.
            returnCode = new CallPttExecutor(call.callContext, call.targetType, call.targetId, on).exec();
        }
        finally
        {
            System.Threading.Monitor.Exit(call);
        }

        return getResult(returnCode);
    }

    public int rcpCallAccept(byte callType, int targetId)
    {
        logDebug("Manager: call accept (callType: {0}, targetId: {1})", (CallType)callType, targetId);

        SubscriberType subscriberType;
        if (!getSubscriberType(callType, out subscriberType))
        {
            logDebug("Manager: call accept failed (error: invalid call type ({0}))", callType);
            return (int)CReturnCode.ParameterError;
        }

        CallContext cc = this._connection.CallAgent.GetContext(targetId, subscriberType);
        // The context must be live and must match the requested type. For example, a BroadCast
        // context does not match a GroupCall request and gives -18.
        if (cc == null || cc.IsRemoved || (int)cc.CallType != callType)
        {
            logDebug("Manager: call accept: call context not found");
            return -18;
        }

        Call call = this.getCallByTarget(subscriberType, targetId, this.getVoiceCallType(cc));
        if (call == null)
        {
            logDebug("Manager: call accept failed (error: no call)");
            return -20;
        }

        Kenwood.Nxipci.ReturnCode returnCode;
        try
        {
            // An incoming call may have left another context or none on the Call, so the context
            // being accepted replaces it.
            if (call.callContext != cc)
            {
                call.callContext = cc;
            }
            returnCode = cc.OffHook();
        }
        finally
        {
            System.Threading.Monitor.Exit(call);
        }

        logDebug("Manager: call accept: result ({0})", returnCode);

        return getResult(returnCode);
    }

    public unsafe int tmpSendMessage(int targetId, byte* msg, bool isPrivate)
    {
        logDebug("Manager: send message: targetId ({0}), isPrivate ({1})", targetId, isPrivate);

        // isPrivate selects unit delivery to one radio. Otherwise the message goes as group
        // delivery to targetId.
        DeliveryInformation deliveryInformation = isPrivate
            ? this.getDeliveryInfo(SubscriberType.Unit, targetId, CallType.UnitCall, DeliveryType.Unit)
            : this.getDeliveryInfo(SubscriberType.Group, targetId, CallType.GroupCall, DeliveryType.Group);
        Kenwood.Nxipci.ReturnCode returnCode = this.tmpSendMessage(deliveryInformation, msg);

        logDebug("Manager: send message: result ({0})", returnCode);

        return getResult(returnCode);
    }

    private DeliveryInformation getDeliveryInfo(SubscriberType subscriberType, int targetId, CallType callType, DeliveryType deliveryType)
    {
        return new DeliveryInformation { SubscriberType = subscriberType, DestID = targetId, CallType = callType, DeliveryType = deliveryType };
    }

    private static bool getSubscriberType(byte callType, out SubscriberType subscriberType)
    {
        // The out value is set before validation. UnitCall maps to Unit, and every other type,
        // including BroadCast, maps to Group. The bool result is what tells callers whether the
        // byte is a valid CallType.
        subscriberType = (CallType)callType == CallType.UnitCall ? SubscriberType.Unit : SubscriberType.Group;
        return Enum.IsDefined(typeof(CallType), (int)callType);
    }

    private static int getResult(Kenwood.Nxipci.ReturnCode returnCode)
    {
        // Single-bit codes map by bit position: 2^n becomes -(n+1). For example, 64 = 2^6 becomes
        // -7 and 2048 becomes -12.
        switch ((int)returnCode)
        {
            case 1: return -1;
            case 2: return -2;
            case 4: return -3;
            case 8: return -4;
            case 16: return -5;
            case 32: return -6;
            case 64: return -7;
            case 128: return -8;
            case 256: return -9;
            case 512: return -10;
            case 1024: return -11;
            case 2048: return -12;
            default: break;
        }
        // Any value that is not one of the listed single bits, including a combination such as 3,
        // gives -1000.
        return -1000;
    }
    #endregion
}
