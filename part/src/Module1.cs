/*
 * Exposes entry points that forward startup, shutdown, location requests, RTP data, call control
 * and text messages to the shared Manager instance. It also declares the native vocoder functions
 * and the system Sleep call. Startup sets the logger level before opening the manager.
 * initCallContext copies a managed CallContext into a native struct and turns state objects into
 * small integer codes.
 */
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Kenwood.Nxipci.CallManagement;
using Kenwood.Nxipci;
internal class Module1
{
    /// <summary>
    /// The vocoder imports use the C calling convention. Those returning bool marshal it as one
    /// byte, so the native side must return a single-byte value.
    /// </summary>
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool TorvotecVocoderApiReadChannelDataFromVocoder(void* vocoder, void* buffer, int size);
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool TorvotecVocoderApiReadSpeechDataFromVocoder(void* vocoder, void* buffer, int size);
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int TorvotecVocoderApiWriteChannelDataToVocoder(void* vocoder, void* buffer, int size);
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int TorvotecVocoderApiWriteSpeechDataToVocoder(void* vocoder, void* buffer, int size);
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void TorvotecVocoderApiStopVocoder(void* vocoder);
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool TorvotecVocoderApiStartVocoder(void* vocoder);
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void TorvotecVocoderApiReleaseVocoder(void* vocoder);
    /// <summary>
    /// Returns the raw handle that Vocoder wraps and later passes to the start, stop, read, write
    /// and release functions.
    /// </summary>
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* TorvotecVocoderApiCaptureVocoder();
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void TorvotecVocoderApiShutdown();
    /// <summary>
    /// The bool argument is also marshalled as one byte, and text is passed as a pointer to signed
    /// bytes.
    /// </summary>
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int TorvotecVocoderApiStartup(int value, [MarshalAs(UnmanagedType.U1)] bool flag, sbyte* text);
    /// <summary>
    /// Windows Sleep uses the standard call convention rather than the C convention of the vocoder
    /// imports.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint milliseconds);
    internal static unsafe int KenwoodNexedgeStartup(CKenwoodNexedgeStartupInfo* info)
    {
        // The level is set first so that logging done while the manager opens uses the configured
        // level. logLevel is cast straight to Logger.Level, so values 0 to 4 map to L_NONE through
        // L_DEBUG.
        Logger.getInstance().init((Logger.Level)info->logLevel);
        return Manager.getInstance().open(info);
    }
    internal static void KenwoodNexedgeShutdown()
    {
        Manager.getInstance().close();
    }
    internal static void KenwoodNexedgeStopService(byte service)
    {
        // Only service 0 is handled, by clearing cbRCP; any other value does nothing.
        if (service == 0)
        {
            Manager.getInstance().cbRCP = 0;
        }
    }
    /// <summary>
    /// Each entry point from here through KenwoodNexedgeTMPSendMessage passes its arguments to the
    /// matching Manager method and returns that method's result unchanged.
    /// </summary>
    internal static int KenwoodNexedgeLPTimeIntervalRequest(int targetId)
    {
        return Manager.getInstance().lpTimeIntervalRequest(targetId);
    }
    internal static int KenwoodNexedgeLPAutoRequestStart(int targetId)
    {
        return Manager.getInstance().lpAutoRequestStart(targetId);
    }
    internal static int KenwoodNexedgeLPAutoRequestStop(int targetId)
    {
        return Manager.getInstance().lpAutoRequestStop(targetId);
    }
    internal static unsafe void KenwoodNexedgeSendRTPData(byte* buffer, ushort size, int callId)
    {
        Manager.getInstance().sendRTPData(buffer, size, callId);
    }
    internal static int KenwoodNexedgeRCPCallRequest(byte callType, int targetId)
    {
        return Manager.getInstance().rcpCallRequest(callType, targetId);
    }
    internal static int KenwoodNexedgeRCPPressPtt(int callId, [MarshalAs(UnmanagedType.U1)] bool on)
    {
        return Manager.getInstance().rcpPressPTT(callId, on);
    }
    internal static int KenwoodNexedgeRCPCloseCall(int callId)
    {
        return Manager.getInstance().closeCall(callId);
    }
    internal static int KenwoodNexedgeRCPCallAccept(byte callType, int targetId)
    {
        return Manager.getInstance().rcpCallAccept(callType, targetId);
    }
    internal static int KenwoodNexedgeRCPCallReject(byte callType, int targetId)
    {
        return Manager.getInstance().rcpCallReject(callType, targetId);
    }
    internal static unsafe int KenwoodNexedgeTMPSendMessage(int targetId, byte* msg, [MarshalAs(UnmanagedType.U1)] bool isPrivate)
    {
        return Manager.getInstance().tmpSendMessage(targetId, msg, isPrivate);
    }
    internal static unsafe void initCallContext(CKenwoodNexedgeCallContext* context, CallContext cc)
    {
        context->id = cc.CallContextId;
        // Enum values are cast to sbyte, so only values that fit in a signed byte arrive
        // unchanged.
        context->callType = (sbyte)cc.CallType;
        context->communicationState = (sbyte)cc.CommunicationState;
        // Call state codes are 1 for off-hooking, 2 for ringing, 3 for transporting and 0 for any
        // other state.
        if (cc.CurrentState is OffHookingState)
        {
            context->state = 1;
        }
        else if (cc.CurrentState is RingingState)
        {
            context->state = 2;
        }
        else if (cc.CurrentState is TransportingState)
        {
            context->state = 3;
        }
        else
        {
            context->state = 0;
        }
        context->destSubscriberType = (sbyte)cc.DestSubscriberType;
        context->destId = cc.DestID;
        // A missing sub-id is written as -1. For example, a ringing call with no DestSubID arrives
        // with state 2 and destSubId -1.
        context->destSubId = cc.DestSubID ?? -1;
        context->isIncoming = cc.IsIncoming;
        context->isRemoved = cc.IsRemoved;
        context->isVoiceCall = cc.IsVoiceCall;
        // PTT codes are 1 for receiving, 2 for transmitting and 0 otherwise; the session flag is
        // copied separately below.
        if (cc.PttContext.CurrentState is ReceiveState)
        {
            context->pttState = 1;
        }
        else if (cc.PttContext.CurrentState is TransmitState)
        {
            context->pttState = 2;
        }
        else
        {
            context->pttState = 0;
        }
        context->pttSession = cc.PttContext.IsSession;
    }
    /// <summary>
    /// Returns the call's removed flag as a one-byte bool for the native caller.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool isRemovedCall(Call c)
    {
        return c.removed;
    }
}
