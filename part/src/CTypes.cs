using System.Runtime.InteropServices;

/// <summary>Return codes of the host functions beside the ReturnCode mapping (-1 … -12, -1000).</summary>
public enum CReturnCode
{
    Success = -1,
    ParameterError = -2,
    VocoderNumberJsonError = -21,
}

/// <summary>
/// The startup information the host fills for KenwoodNexedgeStartup. Fixed layout, the same on
/// 32- and 64-bit: texts and arrays are inline, and the one pointer and the callbacks are held in
/// 64-bit fields. The log level is the byte at offset 38.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 216)]
public unsafe struct CKenwoodNexedgeStartupInfo
{
    [FieldOffset(0)] public int systemNo;
    [FieldOffset(4)] public int siteNo;
    [FieldOffset(8)] public int consoleId;
    [FieldOffset(12)] public int sitePort;
    [FieldOffset(16)] public int localPort;
    [FieldOffset(20)] public int beginRtpPort;          // 0: the default range
    [FieldOffset(24)] public int endRtpPort;
    [FieldOffset(28)] public int encryptionKey;
    [FieldOffset(32)] public byte networkCategory;      // NetworkCategory
    [FieldOffset(33)] public byte channelSpacing;       // ChannelSpacing
    [FieldOffset(34)] public byte systemType;           // SystemType
    [FieldOffset(35)] public byte ranEncode;
    [FieldOffset(36)] public byte logLevelVocoders;
    [FieldOffset(37)] public byte groupCount;           // entries used in groups
    [FieldOffset(38)] public byte logLevel;             // Logger.Level
    [FieldOffset(39)] public byte ranDecodeCount;       // entries used in ranDecode
    [FieldOffset(40)] public fixed sbyte siteIP[16];    // NUL-terminated text
    [FieldOffset(56)] public fixed sbyte localIP[16];   // NUL-terminated text
    [FieldOffset(72)] public fixed int groups[16];
    [FieldOffset(136)] public fixed byte ranDecode[16];
    [FieldOffset(152)] public fixed byte encryptionData[8];
    [FieldOffset(160)] public byte encryptionDataLength; // 0: no encryption
    [FieldOffset(168)] public long vocoders;            // char*: the vocoder list text
    [FieldOffset(176)] public long rcpCallback;         // RcpCallback: call notices
    [FieldOffset(184)] public long rtpCallback;         // RtpCallback: a call's audio
    [FieldOffset(192)] public long tmpCallback;         // TmpCallback: short messages
    [FieldOffset(200)] public long lpCallback;         // LpCallback: GPS data and interval answers
    [FieldOffset(208)] public long noticeCallback;      // NoticeCallback: status and emergency notices
}

/// <summary>The call notice written by Module1.initCallContext.</summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct CKenwoodNexedgeCallContext
{
    [FieldOffset(0)] public int id;
    [FieldOffset(4)] public sbyte callType;
    [FieldOffset(5)] public sbyte communicationState;
    [FieldOffset(6)] public sbyte state;                // 1 off hooking, 2 ringing, 3 transporting
    [FieldOffset(7)] public sbyte destSubscriberType;
    [FieldOffset(8)] public int destId;
    [FieldOffset(12)] public int destSubId;             // -1: none
    [FieldOffset(16)] [MarshalAs(UnmanagedType.U1)] public bool isIncoming;
    [FieldOffset(17)] [MarshalAs(UnmanagedType.U1)] public bool isRemoved;
    [FieldOffset(18)] [MarshalAs(UnmanagedType.U1)] public bool isVoiceCall;
    [FieldOffset(20)] public sbyte pttState;            // 1 receive, 2 transmit
    [FieldOffset(21)] [MarshalAs(UnmanagedType.U1)] public bool pttSession;
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RcpCallback(CKenwoodNexedgeCallContext* callContext);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtpCallback(byte* buffer, ushort size, int callId);

/// <summary>A short message: NUL-terminated text; isPrivate when it was sent to a unit.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void TmpCallback(int sourceId, int targetId, byte* msg, [MarshalAs(UnmanagedType.U1)] bool isPrivate);

/// <summary>Location answers: type 0 GPS data (data, size), type 1 interval (value in seconds).</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void LpCallback(byte type, int sourceId, int value, byte* data, int size);

/// <summary>Notices: type 0 status (value the status), type 1 emergency (value the VoiceCallType).</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void NoticeCallback(byte type, int sourceId, int targetId, int value);
