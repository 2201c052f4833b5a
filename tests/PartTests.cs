/*
 * Drives Module1 with a startup structure that holds loopback addresses, console id 2001, groups
 * 10 and 20, a JSON vocoder list and five callbacks. Requests made through Module1 come out as
 * text datagrams, which Next reads in the order sent. Datagrams that Send writes to Module1's
 * local port come back through the callbacks. The callbacks store a copy of each call context in
 * calls and one text line per other event in received, both under locks, and WaitForCall and
 * WaitFor poll those lists. Module1's state is static, so Dispose shuts it down before the next
 * test starts it on a new port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

// Plays the dispatcher host through Module1's functions and the site through a UDP socket.
public unsafe class PartTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port. The five-second receive timeout makes Next fail
    /// rather than hang when no datagram comes.
    /// </summary>
    readonly UdpClient site = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    readonly int localPort;
    readonly List<CKenwoodNexedgeCallContext> calls = new List<CKenwoodNexedgeCallContext>();
    readonly List<string> received = new List<string>();
    /// <summary>
    /// Module1 is given only function pointers to these delegates. Keeping the delegates in fields
    /// keeps them reachable for as long as Module1 may call them.
    /// </summary>
    readonly RcpCallback rcp;
    readonly RtpCallback rtp;
    readonly TmpCallback tmp;
    readonly LpCallback lp;
    readonly NoticeCallback notice;
    IntPtr vocoders;

    public PartTests()
    {
        site.Client.ReceiveTimeout = 5000;
        // Binds a probe to a free port, reads its number and closes it, so Module1 can bind that
        // port as its local end point.
        using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) localPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        // Appends a copy of the struct the pointer refers to, so calls holds each call's states
        // over time and a match can hit an earlier state.
        rcp = cc => { lock (calls) calls.Add(*cc); };
        rtp = (buffer, size, callId) => Add("audio " + callId + " " + Hex(buffer, size));
        tmp = (sourceId, targetId, msg, isPrivate) => Add("msg " + sourceId + " " + targetId + " " + isPrivate + " " + Marshal.PtrToStringAnsi(new IntPtr(msg)));
        // Zero-length data becomes an empty hex string, so an interval notice reads "lp 1 3001 30
        // " with a trailing space.
        lp = (type, sourceId, value, data, size) => Add("lp " + type + " " + sourceId + " " + value + " " + Hex(data, size));
        notice = (type, sourceId, targetId, value) => Add("notice " + type + " " + sourceId + " " + targetId + " " + value);
    }

    public void Dispose()
    {
        Module1.KenwoodNexedgeShutdown();
        site.Close();
        Marshal.FreeHGlobal(vocoders);
    }

    void Add(string text) { lock (received) received.Add(text); }

    static string Hex(byte* data, int size)
    {
        byte[] bytes = new byte[size];
        if (size > 0) Marshal.Copy(new IntPtr(data), bytes, 0, size);
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    static void Text(sbyte* field, string text)
    {
        // Copies up to 16 characters into the fixed field and fills the rest with zeros.
        for (int i = 0; i < 16; i++) field[i] = (sbyte)(i < text.Length ? text[i] : 0);
    }

    delegate void Setting(ref CKenwoodNexedgeStartupInfo info);

    /// <summary>
    /// Fills the structure with working defaults and lets setting change fields to test a refusal,
    /// then returns Module1's result. The previous vocoder string is freed only here, when a new
    /// one replaces it. The string's address and the callback pointers are passed as 64-bit
    /// integers.
    /// </summary>
    int Startup(string vocoderList = "[{\"device\":\"v1\"}]", Setting setting = null)
    {
        CKenwoodNexedgeStartupInfo info = new CKenwoodNexedgeStartupInfo();
        Text(info.siteIP, "127.0.0.1");
        Text(info.localIP, "127.0.0.1");
        info.sitePort = ((IPEndPoint)site.Client.LocalEndPoint).Port;
        info.localPort = localPort;
        info.consoleId = 2001;
        info.groups[0] = 10;
        info.groups[1] = 20;
        info.groupCount = 2;
        Marshal.FreeHGlobal(vocoders);
        vocoders = Marshal.StringToHGlobalAnsi(vocoderList);
        info.vocoders = vocoders.ToInt64();
        info.rcpCallback = Marshal.GetFunctionPointerForDelegate(rcp).ToInt64();
        info.rtpCallback = Marshal.GetFunctionPointerForDelegate(rtp).ToInt64();
        info.tmpCallback = Marshal.GetFunctionPointerForDelegate(tmp).ToInt64();
        info.lpCallback = Marshal.GetFunctionPointerForDelegate(lp).ToInt64();
        info.noticeCallback = Marshal.GetFunctionPointerForDelegate(notice).ToInt64();
        if (setting != null) setting(ref info);
        return Module1.KenwoodNexedgeStartup(&info);
    }

    void StartupAndRegister()
    {
        // -1 is the accepted result. The unit registration with the console id comes first, then
        // the group registration that lists 10 and 20.
        Assert.Equal(-1, Startup());
        Assert.Equal("UNITREGIST 2001", Next());
        Assert.Equal("GROUPREGIST 10,20", Next());
    }

    string Next()
    {
        IPEndPoint from = null;
        return Encoding.ASCII.GetString(site.Receive(ref from));
    }

    void Send(string text)
    {
        byte[] data = Encoding.ASCII.GetBytes(text);
        // Goes to localPort, the end point Module1 was told to bind.
        site.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, localPort));
    }

    static void WaitUntil(Func<bool> condition)
    {
        // Polls every 10 ms, at most 500 times (about five seconds), then asserts once more so
        // that running out of time fails the test.
        for (int i = 0; i < 500 && !condition(); i++) Thread.Sleep(10);
        Assert.True(condition());
    }

    CKenwoodNexedgeCallContext WaitForCall(Func<CKenwoodNexedgeCallContext, bool> match)
    {
        Func<CKenwoodNexedgeCallContext[]> found = () => { lock (calls) return calls.Where(match).ToArray(); };
        WaitUntil(() => found().Length > 0);
        // Returns the first matching snapshot, which may be older than the call's current state.
        return found()[0];
    }

    void WaitFor(string text)
    {
        WaitUntil(() => { lock (received) return received.Contains(text); });
    }

    [Fact]
    public void StartupRegistersAndRejectsBadSettings()
    {
        StartupAndRegister();
        // A second startup while running gives -16 and sends nothing, as the unregistrations are
        // the next datagrams read.
        Assert.Equal(-16, Startup());
        Module1.KenwoodNexedgeShutdown();
        Assert.Equal("UNITUNREGIST 2001", Next());
        Assert.Equal("GROUPUNREGIST 10,20", Next());

        // Each of these breaks one setting and gets -2: a site IP that is not an address, a port
        // above 65535, no vocoder list, and system type 1 without the RAN values that the location
        // test adds.
        Assert.Equal(-2, Startup(setting: (ref CKenwoodNexedgeStartupInfo info) => { fixed (sbyte* ip = info.siteIP) Text(ip, "127.0.0.x"); }));
        Assert.Equal(-2, Startup(setting: (ref CKenwoodNexedgeStartupInfo info) => info.sitePort = 70000));
        Assert.Equal(-2, Startup(setting: (ref CKenwoodNexedgeStartupInfo info) => info.vocoders = 0));
        Assert.Equal(-2, Startup(setting: (ref CKenwoodNexedgeStartupInfo info) => info.systemType = 1));
        // A vocoder list that is an object instead of an array, or an empty array, gives -21. A
        // normal startup still works after all these refusals.
        Assert.Equal(-21, Startup("{\"device\":\"v1\"}"));
        Assert.Equal(-21, Startup("[]"));
        StartupAndRegister();
    }

    [Fact]
    public void ShutdownClosesCallsAndUnregisters()
    {
        StartupAndRegister();
        // Call type 1 opens group 10.
        Assert.Equal(-1, Module1.KenwoodNexedgeRCPCallRequest(1, 10));
        Assert.Equal("OFFHOOK G 10", Next());
        Module1.KenwoodNexedgeShutdown();
        Assert.Equal("ONHOOK G 10", Next());
        Assert.Equal("UNITUNREGIST 2001", Next());
        Assert.Equal("GROUPUNREGIST 10,20", Next());
        StartupAndRegister(); // the local end point was closed, so it binds again
    }

    [Fact]
    public void OutgoingCallSendsTheHostsAudioThroughTheVocoder()
    {
        StartupAndRegister();
        // Call type 9 is refused with -2.
        Assert.Equal(-2, Module1.KenwoodNexedgeRCPCallRequest(9, 10));
        Assert.Equal(-1, Module1.KenwoodNexedgeRCPCallRequest(1, 10));
        Assert.Equal("OFFHOOK G 10", Next());
        // State 1 marks the outgoing call after the request. The site's CONNECT moves it to state
        // 3.
        int id = WaitForCall(c => c.destId == 10 && c.state == 1 && !c.isIncoming).id;
        Send("CONNECT G 10");
        WaitForCall(c => c.id == id && c.state == 3);

        Assert.Equal(-1, Module1.KenwoodNexedgeRCPPressPtt(id, true));
        Assert.Equal("PTTON G 10", Next());
        byte[] audio = Enumerable.Range(0, 640).Select(i => (byte)i).ToArray();
        // The 640 bytes reach the site as two VOICE datagrams of 320 bytes each, in hex and in
        // order.
        fixed (byte* buffer = audio) Module1.KenwoodNexedgeSendRTPData(buffer, 640, id);
        Assert.Equal("VOICE G 10 " + BitConverter.ToString(audio, 0, 320).Replace("-", ""), Next());
        Assert.Equal("VOICE G 10 " + BitConverter.ToString(audio, 320, 320).Replace("-", ""), Next());
        Assert.Equal(-1, Module1.KenwoodNexedgeRCPPressPtt(id, false));
        Assert.Equal("PTTOFF G 10", Next());
        // Releasing PTT when it is already off gives -3.
        Assert.Equal(-3, Module1.KenwoodNexedgeRCPPressPtt(id, false));

        Assert.Equal(-1, Module1.KenwoodNexedgeRCPCloseCall(id));
        Assert.Equal("ONHOOK G 10", Next());
        WaitForCall(c => c.id == id && c.isRemoved);
        // Once the call is removed, its id gives -20.
        Assert.Equal(-20, Module1.KenwoodNexedgeRCPPressPtt(id, true));
        Assert.Equal(-20, Module1.KenwoodNexedgeRCPCloseCall(id));
    }

    [Fact]
    public void IncomingCallReachesTheHostWithTheSitesVoice()
    {
        StartupAndRegister();
        Send("CALL G 20 3001");
        CKenwoodNexedgeCallContext ringing = WaitForCall(c => c.destId == 20 && c.state == 2);
        Assert.True(ringing.isIncoming);
        Assert.Equal(3001, ringing.destSubId);
        // Type 0 asks for a unit call 20, which is not ringing, so the result is -18. Type 1 names
        // the ringing group call.
        Assert.Equal(-18, Module1.KenwoodNexedgeRCPCallAccept(0, 20));
        Assert.Equal(-1, Module1.KenwoodNexedgeRCPCallAccept(1, 20));
        Assert.Equal("OFFHOOK G 20", Next());

        Send("PTTON G 20");
        // The site's PTTON shows as pttState 1 on a new snapshot, and its VOICE reaches the rtp
        // callback with the call's id.
        WaitForCall(c => c.id == ringing.id && c.pttState == 1);
        string voice = string.Concat(Enumerable.Repeat("A5", 320));
        Send("VOICE G 20 " + voice);
        WaitFor("audio " + ringing.id + " " + voice);
        Send("END G 20");
        WaitForCall(c => c.id == ringing.id && c.isRemoved);

        Send("CALL U 3005");
        WaitForCall(c => c.destId == 3005 && c.state == 2);
        Assert.Equal(-1, Module1.KenwoodNexedgeRCPCallReject(0, 3005));
        Assert.Equal("ONHOOK U 3005", Next());
        // Once rejected, the call no longer rings, so a second reject gives -18.
        Assert.Equal(-18, Module1.KenwoodNexedgeRCPCallReject(0, 3005));
    }

    [Fact]
    public void EmergencyCallTakesTheVocoderOfAPlainCall()
    {
        // The startup list holds a single vocoder, and the ringing group call 20 holds it. The
        // emergency call from 3002 makes Module1 hang up group 20 and ring the unit call with
        // communicationState 1 instead.
        StartupAndRegister();
        Send("CALL G 20 3001");
        WaitForCall(c => c.destId == 20 && c.state == 2);
        Send("EMERGENCY U 3002 3002 2");
        WaitFor("notice 1 3002 3002 2");
        Send("CALL U 3002 3002");
        Assert.Equal("ONHOOK G 20", Next());
        WaitForCall(c => c.destId == 20 && c.isRemoved);
        WaitForCall(c => c.destId == 3002 && c.state == 2 && c.communicationState == 1);
        Assert.Equal(-1, Module1.KenwoodNexedgeRCPCallAccept(0, 3002));
        Assert.Equal("OFFHOOK U 3002", Next());

        Send("CALL G 10");
        WaitForCall(c => c.destId == 10 && c.state == 2);
        // With the one vocoder held by the accepted emergency call, accepting a new plain group
        // call gives -20.
        Assert.Equal(-20, Module1.KenwoodNexedgeRCPCallAccept(1, 10));
    }

    [Fact]
    public void MessagesGoBothWays()
    {
        StartupAndRegister();
        // The host passes a zero-terminated string. The site gets the text in hex without the
        // terminator, in a U datagram when the flag is true and a G datagram when it is false.
        byte[] text = Encoding.ASCII.GetBytes("HELLO\0");
        fixed (byte* msg = text)
        {
            Assert.Equal(-1, Module1.KenwoodNexedgeTMPSendMessage(3001, msg, true));
            Assert.Equal("MSG U 3001 48454C4C4F", Next());
            Assert.Equal(-1, Module1.KenwoodNexedgeTMPSendMessage(10, msg, false));
            Assert.Equal("MSG G 10 48454C4C4F", Next());
        }
        // In a site MSG the target comes before the source. The host's callback gets the source,
        // then the target, the private flag and the text.
        Send("MSG U 2001 3001 4849");
        WaitFor("msg 3001 2001 True HI");
        Send("MSG G 10 3001 4F4B");
        WaitFor("msg 3001 10 False OK");
    }

    [Fact]
    public void LocationRequestsAndAnswers()
    {
        StartupAndRegister();
        // With the default system type, these three location requests name delivery Mobile.
        Assert.Equal(-1, Module1.KenwoodNexedgeLPTimeIntervalRequest(3001));
        Assert.Equal("GPSINTERVAL U 3001 Mobile", Next());
        Assert.Equal(-1, Module1.KenwoodNexedgeLPAutoRequestStart(3001));
        Assert.Equal("GPSSTART U 3001 Mobile", Next());
        Assert.Equal(-1, Module1.KenwoodNexedgeLPAutoRequestStop(3001));
        Assert.Equal("GPSSTOP U 3001 Mobile", Next());
        Send("GPS 3001 0A0B");
        WaitFor("lp 0 3001 0 0A0B");
        Send("GPSINTERVAL 3001 30");
        WaitFor("lp 1 3001 30 ");
        // The two Next calls take the unregistration datagrams, so the later reads start after
        // them.
        Module1.KenwoodNexedgeShutdown();
        Next();
        Next();

        // With system type 1 and RAN values, starting automatic location first sends LDMSTART with
        // ranEncode 7 and a CONNECT to the unit. The requests that follow name delivery Unit.
        Assert.Equal(-1, Startup(setting: (ref CKenwoodNexedgeStartupInfo info) => { info.systemType = 1; info.ranDecode[0] = 5; info.ranDecodeCount = 1; info.ranEncode = 7; }));
        Next();
        Next();
        Assert.Equal(-1, Module1.KenwoodNexedgeLPAutoRequestStart(3001));
        Assert.Equal("LDMSTART U 3001 7", Next());
        Assert.Equal("CONNECT U 3001", Next());
        Assert.Equal("GPSSTART U 3001 Unit", Next());
        Assert.Equal(-1, Module1.KenwoodNexedgeLPTimeIntervalRequest(3001));
        Assert.Equal("GPSINTERVAL U 3001 Unit", Next());
        Assert.Equal(-1, Module1.KenwoodNexedgeLPAutoRequestStop(3001));
        Assert.Equal("GPSSTOP U 3001 Unit", Next());
    }

    [Fact]
    public void StatusAndEmergencyNoticesReachTheHost()
    {
        StartupAndRegister();
        Send("STATUS 3001 5");
        // A status reaches the host as notice type 0 with the console id 2001 as target. An
        // emergency reaches it as type 1 with the source first and the group as target.
        WaitFor("notice 0 3001 2001 5");
        Send("EMERGENCY G 10 3003 1");
        WaitFor("notice 1 3003 10 1");
    }

    [Fact]
    public void StopServiceEndsCallNotices()
    {
        StartupAndRegister();
        // After StopService(0), an incoming call gives no call callback. The status, sent after
        // the call, is awaited first, so the check runs only once that later datagram has been
        // handled.
        Module1.KenwoodNexedgeStopService(0);
        Send("CALL G 20 3001");
        Send("STATUS 3001 6");
        WaitFor("notice 0 3001 2001 6");
        lock (calls) Assert.Empty(calls);
        // Module1 still knows the call, so accepting group 20 goes through.
        Assert.Equal(-1, Module1.KenwoodNexedgeRCPCallAccept(1, 20));
        Assert.Equal("OFFHOOK G 20", Next());
    }
}
