/*
 * REPLACEMENT for the Kenwood.Nxipci client library (its call contexts), written from part's
 * calls. A context follows one call with the site; its requests go out as datagrams through the
 * ConsoleClient that made it (the words are listed in ConsoleClient.cs).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kenwood.Nxipci.Data;
using Kenwood.Nxipci.DataServiceManagement;

namespace Kenwood.Nxipci.CallManagement
{
    public abstract class State { }
    public class OffHookingState : State { }
    public class RingingState : State { }
    public class TransportingState : State { }
    public class ReceiveState : State { }
    public class TransmitState : State { }

    public class CallAgent
    {
        private readonly ConsoleClient client;
        private readonly List<CallContext> contexts = new List<CallContext>();
        private int lastId = 0;

        internal CallAgent(ConsoleClient client) { this.client = client; }

        /// <summary>The live voice call context for the destination, or null.</summary>
        public CallContext GetContext(int destId, SubscriberType type)
        {
            return Find(destId, type, null);
        }

        /// <summary>The live context for the unit at that site (made by LdmStart), or null.</summary>
        public CallContext GetContext(int destId, SubscriberType type, SiteInformation site)
        {
            return Find(destId, type, site.Site);
        }

        /// <summary>A new outgoing call context; OffHook places the call.</summary>
        public CallContext CreateContext(int destId, SubscriberType type, CallType callType)
        {
            return Add(new CallContext(client, destId, type, callType, false, null, true));
        }

        internal CallContext Add(CallContext cc)
        {
            lock (contexts)
            {
                contexts.RemoveAll(c => c.IsRemoved);
                cc.CallContextId = ++lastId;
                contexts.Add(cc);
            }
            return cc;
        }

        /// <summary>Ends every live context: the connection that carried them is closed.</summary>
        internal void EndAll()
        {
            CallContext[] live;
            lock (contexts)
            {
                live = contexts.Where(c => !c.IsRemoved).ToArray();
                contexts.Clear();
            }
            foreach (CallContext cc in live) cc.End();
        }

        internal CallContext Find(int destId, SubscriberType type, IpEndPoint site)
        {
            lock (contexts)
            {
                return contexts.FirstOrDefault(c => !c.IsRemoved && c.DestID == destId && c.DestSubscriberType == type
                    && (site == null ? c.Site == null : site.SameAs(c.Site)));
            }
        }
    }

    public class CallContext
    {
        private readonly ConsoleClient client;

        internal CallContext(ConsoleClient client, int destId, SubscriberType type, CallType callType, bool incoming, IpEndPoint site, bool voice)
        {
            this.client = client;
            DestID = destId;
            DestSubscriberType = type;
            CallType = callType;
            IsIncoming = incoming;
            Site = site;
            IsVoiceCall = voice;
            PttContext = new PttContext(this);
            TransportContext = new TransportContext(this);
        }

        /// <summary>Raised when the call state, the PTT state or the end of the call changes.</summary>
        public event EventHandler StateChanged;
        /// <summary>Raised for each voice frame the site sends on this call.</summary>
        public event EventHandler<DataReceivedEventArgs> VoiceReceived;

        public int CallContextId { get; internal set; }
        public CallType CallType { get; private set; }
        public CommunicationState CommunicationState { get; internal set; }
        public State CurrentState { get; private set; }
        public SubscriberType DestSubscriberType { get; private set; }
        public int DestID { get; private set; }
        public int? DestSubID { get; internal set; }
        public bool IsIncoming { get; private set; }
        public bool IsRemoved { get; private set; }
        public bool IsVoiceCall { get; private set; }
        public PttContext PttContext { get; private set; }
        public TransportContext TransportContext { get; private set; }
        internal IpEndPoint Site { get; private set; }

        internal string Target { get { return ConsoleClient.Letter(DestSubscriberType) + " " + DestID; } }

        /// <summary>Places an outgoing call (then off-hooking until the site connects it) or accepts a ringing one.</summary>
        public ReturnCode OffHook()
        {
            if (IsRemoved || !(CurrentState == null || CurrentState is RingingState)) return ReturnCode.OperationNotAllowed;
            return Request("OFFHOOK", CurrentState == null ? (State)new OffHookingState() : new TransportingState());
        }

        /// <summary>Rejects a ringing call or hangs up; the context is removed.</summary>
        public ReturnCode OnHook()
        {
            if (IsRemoved) return ReturnCode.OperationNotAllowed;
            ReturnCode rc = client.Send("ONHOOK " + Target);
            End();
            return rc;
        }

        /// <summary>Connects a context made by LdmStart.</summary>
        public ReturnCode Connect()
        {
            if (IsRemoved || CurrentState != null) return ReturnCode.OperationNotAllowed;
            return Request("CONNECT", new TransportingState());
        }

        /// <summary>Sends one voice frame to the site while transmitting.</summary>
        public ReturnCode SendVoice(byte[] frame)
        {
            if (IsRemoved || !(PttContext.CurrentState is TransmitState)) return ReturnCode.OperationNotAllowed;
            return client.Send("VOICE " + Target + " " + ConsoleClient.ToHex(frame));
        }

        private ReturnCode Request(string word, State next)
        {
            ReturnCode rc = client.Send(word + " " + Target);
            if (rc == ReturnCode.Success) SetState(next);
            return rc;
        }

        internal void SetState(State state)
        {
            CurrentState = state;
            Changed();
        }

        internal void End()
        {
            IsRemoved = true;
            PttContext.CurrentState = null;
            Changed();
        }

        internal void Changed()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void Voice(byte[] frame)
        {
            VoiceReceived?.Invoke(this, new DataReceivedEventArgs { Data = frame });
        }

        internal ReturnCode Send(string text) { return IsRemoved ? ReturnCode.OperationNotAllowed : client.Send(text); }
    }

    public class PttContext
    {
        private readonly CallContext cc;

        internal PttContext(CallContext cc) { this.cc = cc; }

        /// <summary>ReceiveState while the far side talks, TransmitState while this side does, else null.</summary>
        public State CurrentState { get; internal set; }

        public bool IsSession { get { return CurrentState != null; } }

        public ReturnCode PttOn(object option)
        {
            if (!(cc.CurrentState is TransportingState) || CurrentState != null) return ReturnCode.OperationNotAllowed;
            return Request("PTTON", new TransmitState());
        }

        public ReturnCode PttOff()
        {
            if (!(CurrentState is TransmitState)) return ReturnCode.OperationNotAllowed;
            return Request("PTTOFF", null);
        }

        private ReturnCode Request(string word, State next)
        {
            ReturnCode rc = cc.Send(word + " " + cc.Target);
            if (rc == ReturnCode.Success)
            {
                CurrentState = next;
                cc.Changed();
            }
            return rc;
        }
    }

    public class TransportContext
    {
        private readonly CallContext cc;

        internal TransportContext(CallContext cc) { this.cc = cc; }

        /// <summary>Checks that the context is connected and ready to carry data requests.</summary>
        public ReturnCode Send()
        {
            return !cc.IsRemoved && cc.CurrentState is TransportingState ? ReturnCode.Success : ReturnCode.OperationNotAllowed;
        }

        public ReturnCode GpsDataIntervalRequest(bool confirm, DeliveryInformation info)
        {
            return cc.Send(ConsoleClient.GpsRequest("GPSINTERVAL", info));
        }

        public ReturnCode GpsDataAutoReportStartRequest(bool confirm, DeliveryInformation info)
        {
            return cc.Send(ConsoleClient.GpsRequest("GPSSTART", info));
        }

        public ReturnCode GpsDataAutoReportStopRequest(bool confirm, DeliveryInformation info)
        {
            return cc.Send(ConsoleClient.GpsRequest("GPSSTOP", info));
        }
    }
}
