/*
 * Example host: plays the dispatcher that calls part's Module1 functions. It starts up with the
 * settings from its arguments, prints what the callbacks deliver, and runs one command a line from
 * standard input; shutdown at the end of input.
 * Usage: PartHost LOCALPORT SITEPORT CONSOLEID GROUPS VOCODERS [LOGLEVEL [SYSTEMTYPE RANDECODE]]
 *   e.g. PartHost 50100 50200 2001 10,20 '[{"device":"v1"}]' 4
 * Commands: call T ID | accept T ID | reject T ID (T: 0 unit, 1 group, 2 broadcast) | ptt CALLID on|off
 *   | audio CALLID HEX | close CALLID | msg ID 0|1 TEXT (1: private) | gps ID | gpsstart ID | gpsstop ID | stop
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

static unsafe class Program
{
    /// <summary>
    /// Each delegate is kept in a static field so it stays reachable while the native side holds
    /// the pointer from GetFunctionPointerForDelegate; a collected delegate would leave that
    /// pointer dangling.
    /// </summary>
    static readonly RcpCallback rcp = cc => Console.WriteLine("call notice: id {0} type {1} state {2} dest {3} sub {4} incoming {5} removed {6} ptt {7}",
        cc->id, cc->callType, cc->state, cc->destId, cc->destSubId, cc->isIncoming, cc->isRemoved, cc->pttState);
    static readonly RtpCallback rtp = (buffer, size, callId) => Console.WriteLine("audio: call {0} {1} bytes {2}", callId, size, Hex(buffer, size));
    static readonly TmpCallback tmp = (sourceId, targetId, msg, isPrivate) => Console.WriteLine("message: from {0} to {1} private {2}: {3}",
        sourceId, targetId, isPrivate, Marshal.PtrToStringAnsi(new IntPtr(msg)));
    /// <summary>
    /// Type 0 prints argument {2}, the hex data; any other type prints {1}, the value in seconds;
    /// String.Format ignores the unused arguments.
    /// </summary>
    static readonly LpCallback lp = (type, sourceId, value, data, size) => Console.WriteLine(type == 0 ? "gps: from {0}: {2}" : "gps interval: from {0}: {1} s",
        sourceId, value, Hex(data, size));
    static readonly NoticeCallback notice = (type, sourceId, targetId, value) => Console.WriteLine("{0}: from {1} to {2}: {3}",
        type == 0 ? "status" : "emergency", sourceId, targetId, value);

    /// <summary>
    /// Size 0 returns an empty string without reading data; otherwise the bytes print as uppercase
    /// hex with no separators.
    /// </summary>
    static string Hex(byte* data, int size)
    {
        byte[] bytes = new byte[size];
        if (size > 0) Marshal.Copy(new IntPtr(data), bytes, 0, size);
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    /// <summary>
    /// Writes one byte per character and no terminator, so it relies on the zeroed field to end the
    /// text; text must leave room for that zero within the 16 bytes.
    /// </summary>
    static void Text(sbyte* field, string text)
    {
        for (int i = 0; i < text.Length; i++) field[i] = (sbyte)text[i];
    }

    static int Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.WriteLine("usage: PartHost LOCALPORT SITEPORT CONSOLEID GROUPS VOCODERS [LOGLEVEL [SYSTEMTYPE RANDECODE]]");
            return 1;
        }
        // A new struct is all zeros, so unset fields take their zero meanings, such as the default
        // RTP port range and no encryption.
        CKenwoodNexedgeStartupInfo info = new CKenwoodNexedgeStartupInfo();
        Text(info.localIP, "127.0.0.1");
        Text(info.siteIP, "127.0.0.1");
        info.localPort = int.Parse(args[0]);
        info.sitePort = int.Parse(args[1]);
        info.consoleId = int.Parse(args[2]);
        // Empty entries are dropped, so "10,20," gives two groups; more than 16 would not fit the
        // fixed array.
        int[] groups = args[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        for (int i = 0; i < groups.Length; i++) info.groups[i] = groups[i];
        info.groupCount = (byte)groups.Length;
        // The list is copied to unmanaged memory, and the pointer is stored as a 64-bit value; it
        // is freed only after shutdown.
        IntPtr vocoders = Marshal.StringToHGlobalAnsi(args[4]);
        info.vocoders = vocoders.ToInt64();
        info.logLevel = (byte)(args.Length > 5 ? int.Parse(args[5]) : 0);
        // System type and the single RAN decode entry are set only when both arguments are given.
        if (args.Length > 7)
        {
            info.systemType = byte.Parse(args[6]);
            info.ranDecode[0] = byte.Parse(args[7]);
            info.ranDecodeCount = 1;
        }
        info.rcpCallback = Marshal.GetFunctionPointerForDelegate(rcp).ToInt64();
        info.rtpCallback = Marshal.GetFunctionPointerForDelegate(rtp).ToInt64();
        info.tmpCallback = Marshal.GetFunctionPointerForDelegate(tmp).ToInt64();
        info.lpCallback = Marshal.GetFunctionPointerForDelegate(lp).ToInt64();
        info.noticeCallback = Marshal.GetFunctionPointerForDelegate(notice).ToInt64();

        // The command loop runs even when startup reports an error.
        Console.WriteLine("startup: {0}", Module1.KenwoodNexedgeStartup(&info));
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // At most four fields, so the message text keeps its spaces: "msg 7 1 hi there" gives
            // msg, 7, 1 and "hi there".
            string[] f = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0) continue;
            try
            {
                Console.WriteLine("{0}: {1}", f[0], Run(f));
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("{0}: bad command", f[0]);
            }
        }
        Module1.KenwoodNexedgeShutdown();
        Marshal.FreeHGlobal(vocoders);
        return 0;
    }

    static int Run(string[] f)
    {
        switch (f[0])
        {
            case "call": return Module1.KenwoodNexedgeRCPCallRequest(byte.Parse(f[1]), int.Parse(f[2]));
            case "accept": return Module1.KenwoodNexedgeRCPCallAccept(byte.Parse(f[1]), int.Parse(f[2]));
            case "reject": return Module1.KenwoodNexedgeRCPCallReject(byte.Parse(f[1]), int.Parse(f[2]));
            // Any word other than "on" releases the button.
            case "ptt": return Module1.KenwoodNexedgeRCPPressPtt(int.Parse(f[1]), f[2] == "on");
            case "close": return Module1.KenwoodNexedgeRCPCloseCall(int.Parse(f[1]));
            case "gps": return Module1.KenwoodNexedgeLPTimeIntervalRequest(int.Parse(f[1]));
            case "gpsstart": return Module1.KenwoodNexedgeLPAutoRequestStart(int.Parse(f[1]));
            case "gpsstop": return Module1.KenwoodNexedgeLPAutoRequestStop(int.Parse(f[1]));
            case "stop": Module1.KenwoodNexedgeStopService(0); return 0;
            case "audio":
                // Hex characters are taken in pairs and an odd last one is dropped, so "0A0B0"
                // gives two bytes.
                byte[] audio = Enumerable.Range(0, f[2].Length / 2).Select(i => Convert.ToByte(f[2].Substring(i * 2, 2), 16)).ToArray();
                // The array is pinned only for the duration of the call.
                fixed (byte* buffer = audio) Module1.KenwoodNexedgeSendRTPData(buffer, (ushort)audio.Length, int.Parse(f[1]));
                return 0;
            case "msg":
                // The appended zero ends the native string; the ASCII encoding turns non-ASCII
                // characters into '?'. A missing text field throws IndexOutOfRangeException, which
                // Main reports as a bad command.
                byte[] text = Encoding.ASCII.GetBytes(f[3] + "\0");
                fixed (byte* msg = text) return Module1.KenwoodNexedgeTMPSendMessage(int.Parse(f[1]), msg, f[2] == "1");
            // Unknown commands reach Main's bad-command message.
            default: throw new FormatException();
        }
    }
}
