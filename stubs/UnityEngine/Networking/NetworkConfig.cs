// A stand-in for the Unity engine: the transport's settings and codes. The settings only hold their values;
// the transport reads MaxHosts, the channel count, MaxSentMessageQueueSize, ConnectTimeout, MaxConnectionAttempt,
// MaxDefaultConnections, DisconnectTimeout and PingTimeout.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public enum NetworkEventType
    {
        DataEvent = 0,
        ConnectEvent = 1,
        DisconnectEvent = 2,
        Nothing = 3,
        BroadcastEvent = 4
    }

    public enum NetworkError
    {
        Ok = 0,
        WrongHost = 1,
        WrongConnection = 2,
        WrongChannel = 3,
        NoResources = 4,
        BadMessage = 5,
        Timeout = 6,
        MessageToLong = 7,
        WrongOperation = 8,
        VersionMismatch = 9,
        CRCMismatch = 10,
        DNSFailure = 11,
        UsageError = 12
    }

    public enum QosType
    {
        Unreliable = 0,
        ReliableFragmented = 4,
        AllCostDelivery = 8,
        ReliableFragmentedSequenced = 10
    }

    public enum ReactorModel
    {
        SelectReactor = 0,
        FixRateReactor = 1
    }

    public enum ConnectionAcksType
    {
        Acks32 = 1,
        Acks64 = 2,
        Acks96 = 3,
        Acks128 = 4
    }

    public class GlobalConfig
    {
        public ushort MaxHosts { get; set; } = 16;
        public ushort MaxPacketSize { get; set; } = 2000;
        public uint MaxTimerTimeout { get; set; } = 12000;
        public uint MinTimerTimeout { get; set; } = 1;
        public ushort ReactorMaximumReceivedMessages { get; set; } = 1024;
        public ushort ReactorMaximumSentMessages { get; set; } = 1024;
        public ReactorModel ReactorModel { get; set; } = ReactorModel.SelectReactor;
        public uint ThreadAwakeTimeout { get; set; } = 1;
        public byte ThreadPoolSize { get; set; } = 1;
    }

    public class ConnectionConfig
    {
        List<QosType> channels = new List<QosType>();

        public uint AckDelay { get; set; } = 33;
        public ConnectionAcksType AcksType { get; set; } = ConnectionAcksType.Acks32;
        public uint AllCostTimeout { get; set; } = 20;
        public float BandwidthPeakFactor { get; set; } = 2f;
        public uint ConnectTimeout { get; set; } = 2000;
        public uint DisconnectTimeout { get; set; } = 2000;
        public ushort FragmentSize { get; set; } = 500;
        public uint InitialBandwidth { get; set; }
        public ushort MaxCombinedReliableMessageCount { get; set; } = 10;
        public ushort MaxCombinedReliableMessageSize { get; set; } = 100;
        public byte MaxConnectionAttempt { get; set; } = 10;
        public ushort MaxSentMessageQueueSize { get; set; } = 512;
        public uint MinUpdateTimeout { get; set; } = 10;
        public byte NetworkDropThreshold { get; set; } = 5;
        public byte OverflowDropThreshold { get; set; } = 5;
        public ushort PacketSize { get; set; } = 1440;
        public uint PingTimeout { get; set; } = 500;
        public uint ReducedPingTimeout { get; set; } = 100;
        public uint ResendTimeout { get; set; } = 1200;
        public uint SendDelay { get; set; } = 10;
        public uint UdpSocketReceiveBufferMaxSize { get; set; }
        public bool UsePlatformSpecificProtocols { get; set; }
        public ushort WebSocketReceiveBufferMaxSize { get; set; }

        public int ChannelCount { get { return channels.Count; } }

        // Channel ids count up from 0
        public byte AddChannel(QosType value)
        {
            // Nothing caps the count here, so the 257th channel gets id 0 when the byte cast
            // wraps; Unity throws before a config goes past 256 channels.
            channels.Add(value);
            return (byte)(channels.Count - 1);
        }

        public static void Validate(ConnectionConfig config)
        {
            if (config.channels.Count == 0)
                throw new ArgumentOutOfRangeException("Invalid channel count: 0");
            if (config.FragmentSize >= config.PacketSize - 128)
                throw new ArgumentOutOfRangeException("FragmentSize should be < PacketSize - 128");
        }
    }

    public class HostTopology
    {
        public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections)
        {
            // The config and count are stored as given, with no checks; Unity rejects a null
            // config and a connection count of zero or less.
            DefaultConfig = defaultConfig;
            MaxDefaultConnections = maxDefaultConnections;
        }

        public ConnectionConfig DefaultConfig { get; private set; }
        public int MaxDefaultConnections { get; private set; }
        public float MessagePoolSizeGrowthFactor { get; set; } = 0.75f;
        public ushort ReceivedMessagePoolSize { get; set; } = 1024;
        public ushort SentMessagePoolSize { get; set; } = 1024;
    }
}

namespace UnityEngine.Networking.Types
{
    // Relay ids; this transport has no relay, so connections report Invalid
    public enum NetworkID : ulong
    {
        Invalid = ulong.MaxValue
    }

    public enum NodeID : ushort
    {
        Invalid = 0
    }
}
