/*
 * REPLACEMENT for the Kenwood.Nxipci client library (its value types, enums and event data), written
 * from part's calls. The site it talks to is played by whoever sends it datagrams.
 */
using System;
using Kenwood.Nxipci.CallManagement;

namespace Kenwood.Nxipci
{
    public enum ReturnCode
    {
        Success = 1,
        InvalidParameter = 2,
        OperationNotAllowed = 4,
        NotOpened = 8,
        SocketError = 16,
    }
}

namespace Kenwood.Nxipci.Data
{
    public enum SubscriberType { Unit, Group }
    public enum CallType { UnitCall, GroupCall, BroadCast }
    // Ordered by priority: a higher value may take a vocoder from a lower one.
    public enum VoiceCallType { Normal = 0, Priority = 1, Emergency = 2 }
    public enum CommunicationState { Normal, Emergency }
    public enum NetworkCategory { BRIDGE, ROUTER }
    public enum ChannelSpacing { CH_6_25KHZ, CH_12_5KHZ }
    public enum SystemType { CONVENTIONAL_TIER_II, NxiPci470DlisTrunking }
    public enum TrunkingType { Conventional, Trunking }
    public enum IndividualCallPermission { NotConnectable, Connectable }
    public enum GroupCallPermission { NotConnectable, Connectable }

    public class IpEndPoint
    {
        public IpEndPoint() { }
        public IpEndPoint(string ipAddress, int port) { IpAddress = ipAddress; Port = port; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        internal bool SameAs(IpEndPoint other) { return other != null && other.IpAddress == IpAddress && other.Port == Port; }
    }

    public class SiteInformation
    {
        public SiteInformation(IpEndPoint site) { Site = site; }
        public IpEndPoint Site { get; private set; }
    }

    public class ConsoleInformation
    {
        public ConsoleInformation(IpEndPoint site, byte? ranEncode) { Site = site; RanEncode = ranEncode; }
        public IpEndPoint Site { get; private set; }
        public byte? RanEncode { get; private set; }
    }

    public class SystemConfiguration
    {
        public int SystemCode { get; set; }
        public NetworkCategory NetworkCategory { get; set; }
        public TrunkingType TrunkingType { get; set; }
        public ChannelSpacing ChannelSpacing { get; set; }
        public IndividualCallPermission IndividualCallPermission { get; set; }
        public GroupCallPermission GroupCallPermission { get; set; }
    }

    public class VoiceCallReceivedEventArgs : EventArgs
    {
        public CallContext CallContext { get; internal set; }
    }

    public class EmergencyCallReceivedEventArgs : VoiceCallReceivedEventArgs
    {
        public VoiceCallType VoiceCallType { get; internal set; }
    }

    public class DataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; internal set; }
    }

    public class ShortMessageReceivedEventArgs : DataReceivedEventArgs
    {
        public int SourceID { get; internal set; }
        public int DestID { get; internal set; }
        public SubscriberType DestSubscriberType { get; internal set; }
    }

    public class GpsDataReceivedEventArgs : DataReceivedEventArgs
    {
        public int SourceID { get; internal set; }
    }

    public class GpsIntervalInformationReceivedEventArgs : EventArgs
    {
        public int SourceID { get; internal set; }
        public int Interval { get; internal set; }
    }

    public class StatusReceivedEventArgs : EventArgs
    {
        public int SourceID { get; internal set; }
        public int Status { get; internal set; }
    }
}

namespace Kenwood.Nxipci.DataServiceManagement
{
    using Kenwood.Nxipci.Data;

    public enum DeliveryType { Unit, Group, Mobile }

    public class DeliveryInformation
    {
        public SubscriberType SubscriberType { get; set; }
        public int DestID { get; set; }
        public CallType CallType { get; set; }
        public DeliveryType DeliveryType { get; set; }
    }
}
