/*
 * REPLACEMENT for the Kenwood.Nxipci client library, written from part's calls; it is not the
 * real client. It talks to the site over UDP in plain text datagrams, and the site is played by
 * whoever sends it datagrams (a test, or a person with any UDP tool).
 *
 * Each datagram is one line of ASCII words split by single spaces. T is U (unit) or G (group); an
 * incoming CALL may also use B (a broadcast group call). Voice, message and GPS bytes are hex.
 *
 * Sent to the site:
 *   UNITREGIST <unit>            UNITUNREGIST <unit>
 *   GROUPREGIST <g1,g2,...>      GROUPUNREGIST <g1,g2,...>
 *   OFFHOOK T <id>               place a call, or accept a ringing one
 *   ONHOOK T <id>                reject or hang up
 *   PTTON T <id>                 PTTOFF T <id>
 *   VOICE T <id> <hex>           a voice frame while transmitting
 *   MSG T <id> <hex>             a short message
 *   GPSINTERVAL T <id> <delivery>, GPSSTART T <id> <delivery>, GPSSTOP T <id> <delivery>
 *                                GPS interval request, auto report start/stop (delivery: Unit, Group, Mobile)
 *   LDMSTART T <id> <ranEncode>  CONNECT T <id>   open and connect a location context at the site
 * Read from the site:
 *   CALL T <id> [<source>]       an incoming voice call (ringing) from or for <id>
 *   CONNECT T <id>               the site connects an outgoing call
 *   PTTON T <id>                 PTTOFF T <id>   the far side's PTT
 *   VOICE T <id> <hex>           a voice frame of the call
 *   END T <id>                   the far side ends the call
 *   MSG T <dest> <source> <hex>  a short message
 *   GPS <source> <hex>           GPS data
 *   GPSINTERVAL <source> <seconds>   a GPS interval answer
 *   EMERGENCY T <id> <source> <voiceCallType>   an emergency call notice (its CALL follows)
 *   STATUS <source> <status>     a status notice
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Kenwood.Nxipci.CallManagement;
using Kenwood.Nxipci.Data;
using Kenwood.Nxipci.DataServiceManagement;

namespace Kenwood.Nxipci
{
    public class ConsoleClient
    {
        private UdpClient udp;
        private IPEndPoint site;
        private readonly List<int> groups = new List<int>();
        private readonly Dictionary<int, byte[]> encryptionData = new Dictionary<int, byte[]>();
        private readonly HashSet<string> emergencies = new HashSet<string>();

        public ConsoleClient()
        {
            SystemConfiguration = new SystemConfiguration();
            LocalEndPoint = new IpEndPoint();
            ConnectionSiteEndPoint = new IpEndPoint();
            CallAgent = new CallAgent(this);
        }

        public event EventHandler<VoiceCallReceivedEventArgs> VoiceCallReceived;
        public event EventHandler<ShortMessageReceivedEventArgs> ShortMessageReceived;
        public event EventHandler<GpsDataReceivedEventArgs> GpsDataReceived;
        public event EventHandler<GpsIntervalInformationReceivedEventArgs> GpsIntervalInformationReceived;
        public event EventHandler<EmergencyCallReceivedEventArgs> EmergencyCallReceived;
        public event EventHandler<StatusReceivedEventArgs> StatusReceived;

        public SystemConfiguration SystemConfiguration { get; private set; }
        public IpEndPoint LocalEndPoint { get; private set; }
        public IpEndPoint ConnectionSiteEndPoint { get; private set; }
        public int ConnectionSite { get; set; }
        public int UnitID { get; set; }
        public int BeginRtpPort { get; set; }
        public int EndRtpPort { get; set; }
        public SystemType SystemType { get; set; }
        public List<byte> ConnectionSiteRanDecode { get; set; }
        public CallAgent CallAgent { get; private set; }

        public void AddEncryptionData(int key, byte[] data) { encryptionData[key] = data; }
        public void AddGroupIDCollection(int group) { groups.Add(group); }
        public void ClearGroupIDCollection() { groups.Clear(); }

        /// <summary>Binds the local end point and aims at the site; the site's datagrams are read until Close.</summary>
        public ReturnCode Open()
        {
            IPAddress local, siteAddress;
            if (udp != null) return ReturnCode.OperationNotAllowed;
            if (!IPAddress.TryParse(LocalEndPoint.IpAddress, out local) || !IPAddress.TryParse(ConnectionSiteEndPoint.IpAddress, out siteAddress))
                return ReturnCode.InvalidParameter;
            try
            {
                udp = new UdpClient(new IPEndPoint(local, LocalEndPoint.Port));
                site = new IPEndPoint(siteAddress, ConnectionSiteEndPoint.Port);
            }
            catch (Exception)
            {
                return ReturnCode.SocketError;
            }
            new Thread(Receive) { IsBackground = true }.Start(udp);
            return ReturnCode.Success;
        }

        public ReturnCode Close()
        {
            if (udp == null) return ReturnCode.NotOpened;
            udp.Close();
            udp = null;
            CallAgent.EndAll();
            return ReturnCode.Success;
        }

        public ReturnCode UnitRegist() { return Send("UNITREGIST " + UnitID); }
        public ReturnCode UnitUnRegist() { return Send("UNITUNREGIST " + UnitID); }
        public ReturnCode GroupRegist() { return Send("GROUPREGIST " + string.Join(",", groups)); }
        public ReturnCode GroupUnRegist() { return Send("GROUPUNREGIST " + string.Join(",", groups)); }

        public ReturnCode ShortMessageCall(DeliveryInformation info, byte[] data)
        {
            return Send("MSG " + Letter(info.SubscriberType) + " " + info.DestID + " " + ToHex(data));
        }

        public ReturnCode GpsDataIntervalRequest(DeliveryInformation info) { return Send(GpsRequest("GPSINTERVAL", info)); }
        public ReturnCode GpsDataAutoReportStartRequest(DeliveryInformation info) { return Send(GpsRequest("GPSSTART", info)); }
        public ReturnCode GpsDataAutoReportStopRequest(DeliveryInformation info) { return Send(GpsRequest("GPSSTOP", info)); }

        /// <summary>Opens a location context for the unit at the console's site; Connect then connects it.</summary>
        public ReturnCode LdmStart(ConsoleInformation console, DeliveryInformation info)
        {
            ReturnCode rc = Send("LDMSTART " + Letter(info.SubscriberType) + " " + info.DestID + " " + console.RanEncode);
            if (rc == ReturnCode.Success)
                CallAgent.Add(new CallContext(this, info.DestID, info.SubscriberType, info.CallType, false, console.Site, false));
            return rc;
        }

        internal static string GpsRequest(string word, DeliveryInformation info)
        {
            return word + " " + Letter(info.SubscriberType) + " " + info.DestID + " " + info.DeliveryType;
        }

        internal ReturnCode Send(string text)
        {
            UdpClient u = udp;
            if (u == null) return ReturnCode.NotOpened;
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(text);
                u.Send(data, data.Length, site);
                return ReturnCode.Success;
            }
            catch (Exception)
            {
                return ReturnCode.SocketError;
            }
        }

        private void Receive(object state)
        {
            UdpClient u = (UdpClient)state;
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                string text;
                try
                {
                    text = Encoding.ASCII.GetString(u.Receive(ref from));
                }
                catch (Exception)
                {
                    return; // closed
                }
                try
                {
                    Dispatch(text.Trim().Split(' '));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Nxipci replacement: datagram ignored ({0}): {1}", e.Message, text);
                }
            }
        }

        private void Dispatch(string[] f)
        {
            CallContext cc;
            switch (f[0])
            {
                case "CALL":
                    CallType callType = f[1] == "U" ? CallType.UnitCall : f[1] == "B" ? CallType.BroadCast : CallType.GroupCall;
                    if (Live(f) != null) return;
                    cc = new CallContext(this, int.Parse(f[2]), Subscriber(f[1]), callType, true, null, true);
                    if (f.Length > 3) cc.DestSubID = int.Parse(f[3]);
                    lock (emergencies)
                    {
                        if (emergencies.Remove(Subscriber(f[1]) + " " + f[2])) cc.CommunicationState = CommunicationState.Emergency;
                    }
                    CallAgent.Add(cc).SetState(new RingingState());
                    VoiceCallReceived?.Invoke(this, new VoiceCallReceivedEventArgs { CallContext = cc });
                    break;
                case "CONNECT":
                    cc = Live(f);
                    if (cc != null && cc.CurrentState is OffHookingState) cc.SetState(new TransportingState());
                    break;
                case "PTTON":
                case "PTTOFF":
                    cc = Live(f);
                    if (cc != null && cc.PttContext.CurrentState is TransmitState == false)
                    {
                        cc.PttContext.CurrentState = f[0] == "PTTON" ? new ReceiveState() : null;
                        cc.Changed();
                    }
                    break;
                case "VOICE":
                    Live(f)?.Voice(FromHex(f[3]));
                    break;
                case "END":
                    Live(f)?.End();
                    break;
                case "MSG":
                    ShortMessageReceived?.Invoke(this, new ShortMessageReceivedEventArgs
                        { DestSubscriberType = Subscriber(f[1]), DestID = int.Parse(f[2]), SourceID = int.Parse(f[3]), Data = FromHex(f[4]) });
                    break;
                case "GPS":
                    GpsDataReceived?.Invoke(this, new GpsDataReceivedEventArgs { SourceID = int.Parse(f[1]), Data = FromHex(f[2]) });
                    break;
                case "GPSINTERVAL":
                    GpsIntervalInformationReceived?.Invoke(this, new GpsIntervalInformationReceivedEventArgs { SourceID = int.Parse(f[1]), Interval = int.Parse(f[2]) });
                    break;
                case "EMERGENCY":
                    cc = new CallContext(this, int.Parse(f[2]), Subscriber(f[1]), f[1] == "U" ? CallType.UnitCall : CallType.GroupCall, true, null, true)
                        { DestSubID = int.Parse(f[3]), CommunicationState = CommunicationState.Emergency };
                    lock (emergencies)
                    {
                        emergencies.Add(Subscriber(f[1]) + " " + f[2]);
                    }
                    EmergencyCallReceived?.Invoke(this, new EmergencyCallReceivedEventArgs { CallContext = cc, VoiceCallType = (VoiceCallType)int.Parse(f[4]) });
                    break;
                case "STATUS":
                    StatusReceived?.Invoke(this, new StatusReceivedEventArgs { SourceID = int.Parse(f[1]), Status = int.Parse(f[2]) });
                    break;
                default:
                    throw new FormatException("unknown word");
            }
        }

        private CallContext Live(string[] f) { return CallAgent.Find(int.Parse(f[2]), Subscriber(f[1]), null); }

        private static SubscriberType Subscriber(string letter) { return letter == "U" ? SubscriberType.Unit : SubscriberType.Group; }

        internal static string Letter(SubscriberType type) { return type == SubscriberType.Unit ? "U" : "G"; }

        internal static string ToHex(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }

        private static byte[] FromHex(string hex) { return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray(); }
    }
}
