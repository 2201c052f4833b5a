using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Kenwood.Nxipci.CallManagement;
using Kenwood.Nxipci;
internal class Module1
{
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
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* TorvotecVocoderApiCaptureVocoder();
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void TorvotecVocoderApiShutdown();
    [DllImport("TorvotecVocoderApi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int TorvotecVocoderApiStartup(int value, [MarshalAs(UnmanagedType.U1)] bool flag, sbyte* text);
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint milliseconds);
    internal static unsafe int KenwoodNexedgeStartup(CKenwoodNexedgeStartupInfo* info)
    {
        Logger.getInstance().init((Logger.Level)(*(byte*)((byte*)info + 38)));
        return Manager.getInstance().open(info);
    }
    internal static void KenwoodNexedgeShutdown()
    {
        Manager.getInstance().close();
    }
    internal static unsafe void KenwoodNexedgeStopService(byte service)
    {
        if (service == 0)
        {
            Manager.getInstance().cbRCP = 0;
        }
    }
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
    internal static unsafe void initCallContext(CKenwoodNexedgeCallContext* cc1, Kenwood.Nxipci.CallManagement.CallContext cc2)
    {
        *(int*)cc1 = cc2.CallContextId;
        *(sbyte*)((byte*)cc1 + 4) = (sbyte)cc2.CallType;
        *(sbyte*)((byte*)cc1 + 5) = (sbyte)cc2.CommunicationState;
        if ((object)cc2.CurrentState is OffHookingState)
        {
            *(sbyte*)((byte*)cc1 + 6) = 1;
        }
        else
        {
            if ((object)cc2.CurrentState is RingingState)
            {
                *(sbyte*)((byte*)cc1 + 6) = 2;
            }
            else
            {
                if ((object)cc2.CurrentState is TransportingState)
                {
                    *(sbyte*)((byte*)cc1 + 6) = 3;
                }
                else
                {
                    *(sbyte*)((byte*)cc1 + 6) = 0;
                }
            }
        }
        *(sbyte*)((byte*)cc1 + 7) = (sbyte)cc2.DestSubscriberType;
        *(int*)((byte*)cc1 + 8) = cc2.DestID;
        int @int;
        int? nullable = cc2.DestSubID;
        if (nullable.HasValue)
        {
            nullable = cc2.DestSubID;
            @int = nullable.Value;
        }
        else
        {
            @int = -1;
        }
        *(int*)((byte*)cc1 + 12) = @int;
        *(bool*)((byte*)cc1 + 16) = cc2.IsIncoming;
        *(bool*)((byte*)cc1 + 17) = cc2.IsRemoved;
        *(bool*)((byte*)cc1 + 18) = cc2.IsVoiceCall;
        if ((object)cc2.PttContext.CurrentState is ReceiveState)
        {
            *(sbyte*)((byte*)cc1 + 20) = 1;
        }
        else
        {
            if ((object)cc2.PttContext.CurrentState is TransmitState)
            {
                *(sbyte*)((byte*)cc1 + 20) = 2;
            }
            else
            {
                *(sbyte*)((byte*)cc1 + 20) = 0;
            }
        }
        *(bool*)((byte*)cc1 + 21) = cc2.PttContext.IsSession;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool isRemovedCall(Call c)
    {
        return c.removed;
    }
}
