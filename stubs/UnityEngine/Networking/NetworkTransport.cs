// A stand-in for the Unity engine: the transport runs over TCP, one length-prefixed frame a message, so
// every channel is reliable and in order. Background threads move the bytes; the game polls each host's
// queue of events from its frame loop.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine.Networking.Types;

namespace UnityEngine.Networking
{
    public static class NetworkTransport
    {
        // A frame is an Int32 length (little-endian), the channel byte and the message. The first frame each
        // side sends is the hello: its message is the sender's network timestamp. An idle side sends an
        // empty frame on channel Ping every PingTimeout; a side that hears nothing for DisconnectTimeout
        // is dropped (a killed or hung peer).
        const int MaxFrame = 1 << 20;
        const byte Ping = 255;

        class Host
        {
            public HostTopology topology;
            public TcpListener listener;
            public Dictionary<int, Conn> conns = new Dictionary<int, Conn>();
            // ids whose disconnect the game is handling: not given to a new connection until it asks again
            public HashSet<int> closing = new HashSet<int>();
            public ConcurrentQueue<Event> events = new ConcurrentQueue<Event>();
        }

        class Conn
        {
            public Host host;
            public int id;
            public TcpClient client;
            public IPEndPoint remote;
            public int clockOffset; // remote clock minus ours
            public int open = 2; // reader and writer; the last one out closes the socket
            public BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
        }

        struct Event
        {
            public Conn conn;
            public NetworkEventType type;
            public int channel;
            public byte[] data;
            public NetworkError error;
        }

        static readonly object sync = new object();
        static List<Host> hosts = new List<Host>();
        static GlobalConfig globalConfig;

        public static void Init(GlobalConfig config)
        {
            // Only MaxHosts is read from the config afterwards; Unity also applies the global
            // thread, timer and reactor settings, which change nothing here.
            globalConfig = config;
        }

        // Closes every host; ids count from 0 again
        public static void Shutdown()
        {
            lock (sync)
            {
                foreach (var host in hosts)
                {
                    if (host.listener != null)
                        host.listener.Stop();
                    foreach (var conn in host.conns.Values)
                        conn.outgoing.CompleteAdding();
                }
                hosts.Clear();
            }
        }

        // With a port the host accepts connections on it; without, it only connects out. Returns the host
        // id (from 0), or -1 when the port can't be opened.
        public static int AddHost(HostTopology topology, int port = 0)
        {
            lock (sync)
            {
                if (globalConfig != null && hosts.Count >= globalConfig.MaxHosts)
                {
                    Debug.Log("Cannot add host: MaxHosts is " + globalConfig.MaxHosts);
                    return -1;
                }
            }
            var host = new Host { topology = topology };
            // Port 0 opens no listener, so the host can't accept connections, unlike Unity, which
            // binds a port the system chooses and can still accept on it.
            if (port > 0)
            {
                try
                {
                    host.listener = new TcpListener(IPAddress.Any, port);
                    host.listener.Start();
                }
                catch (SocketException e)
                {
                    Debug.Log("Cannot open socket on port " + port + ": " + e.Message);
                    return -1;
                }
                Background(() => AcceptLoop(host));
            }
            lock (sync)
            {
                hosts.Add(host);
                return hosts.Count - 1;
            }
        }

        public static int Connect(int hostId, string address, int port, int exceptionConnectionId, out byte error)
        {
            IPAddress ip;
            try
            {
                if (!IPAddress.TryParse(address, out ip))
                    ip = Array.Find(Dns.GetHostAddresses(address), a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception)
            {
                ip = null;
            }
            if (ip == null)
            {
                error = (byte)NetworkError.DNSFailure;
                return 0;
            }
            if (ip.IsIPv4MappedToIPv6)
                ip = ip.MapToIPv4();

            Conn conn;
            lock (sync)
            {
                var host = Find(hostId, out error);
                if (host == null)
                    return 0;
                conn = NewConn(host, new TcpClient(ip.AddressFamily), new IPEndPoint(ip, port));
                if (conn == null)
                {
                    error = (byte)NetworkError.NoResources;
                    return 0;
                }
            }
            var config = conn.host.topology.DefaultConfig;
            // One connect attempt waits ConnectTimeout times MaxConnectionAttempt milliseconds,
            // unlike Unity, which resends the connection request every ConnectTimeout up to
            // MaxConnectionAttempt times; for example 2000 and 5 give a single 10000 ms wait.
            int timeout = (int)(config.ConnectTimeout * Math.Max(1, (int)config.MaxConnectionAttempt));
            Background(() => Run(conn, timeout));
            return conn.id;
        }

        // Closes the connection once what was sent on it is out, and frees its id; no event follows
        public static bool Disconnect(int hostId, int connectionId, out byte error)
        {
            lock (sync)
            {
                var conn = Find(hostId, connectionId, out error);
                if (conn == null)
                    return false;
                conn.host.conns.Remove(connectionId);
                conn.host.closing.Add(connectionId);
                conn.outgoing.CompleteAdding();
                return true;
            }
        }

        public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
        {
            Conn conn;
            lock (sync)
                conn = Find(hostId, connectionId, out error);
            if (conn == null)
                return false;
            var config = conn.host.topology.DefaultConfig;
            if (channelId < 0 || channelId >= config.ChannelCount)
            {
                error = (byte)NetworkError.WrongChannel;
                return false;
            }
            // Size is checked only against MaxFrame, whatever the channel's QoS and the config's
            // PacketSize, unlike Unity, which answers MessageToLong when a message is larger than
            // a packet on a channel that doesn't fragment.
            if (size < 0 || size > buffer.Length || size > MaxFrame - 1)
            {
                error = (byte)NetworkError.MessageToLong;
                return false;
            }
            if (conn.outgoing.Count >= config.MaxSentMessageQueueSize)
            {
                error = (byte)NetworkError.NoResources;
                return false;
            }
            try
            {
                conn.outgoing.Add(Frame(channelId, buffer, size));
                return true;
            }
            catch (InvalidOperationException)
            {
                // closed meanwhile
                error = (byte)NetworkError.WrongConnection;
                return false;
            }
        }

        // One event a call: a message is copied into buffer
        public static NetworkEventType ReceiveFromHost(int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
        {
            connectionId = 0;
            channelId = 0;
            receivedSize = 0;
            Host host;
            lock (sync)
                host = Find(hostId, out error);
            if (host == null)
                return NetworkEventType.Nothing;
            lock (sync)
                host.closing.Clear();

            while (host.events.TryDequeue(out var e))
            {
                lock (sync)
                {
                    // skip what came for a connection the game has already dropped
                    if (!host.conns.TryGetValue(e.conn.id, out var current) || current != e.conn)
                        continue;
                    if (e.type == NetworkEventType.DisconnectEvent)
                    {
                        host.conns.Remove(e.conn.id);
                        host.closing.Add(e.conn.id);
                    }
                }
                connectionId = e.conn.id;
                channelId = e.channel;
                error = (byte)e.error;
                if (e.data != null)
                {
                    receivedSize = e.data.Length;
                    if (receivedSize > bufferSize || receivedSize > buffer.Length)
                        error = (byte)NetworkError.MessageToLong;
                    else
                        Buffer.BlockCopy(e.data, 0, buffer, 0, receivedSize);
                }
                return e.type;
            }
            return NetworkEventType.Nothing;
        }

        // The remote address as IPv4 mapped to IPv6, "::ffff:a.b.c.d"
        public static void GetConnectionInfo(int hostId, int connectionId, out string address, out int port, out NetworkID network, out NodeID dstNode, out byte error)
        {
            Conn conn;
            lock (sync)
                conn = Find(hostId, connectionId, out error);
            address = conn == null ? string.Empty : conn.remote.Address.MapToIPv6().ToString();
            port = conn == null ? 0 : conn.remote.Port;
            network = NetworkID.Invalid;
            dstNode = NodeID.Invalid;
        }

        // Messages waiting to go out on all the host's connections
        public static int GetOutgoingMessageQueueSize(int hostId, out byte error)
        {
            lock (sync)
            {
                var host = Find(hostId, out error);
                int count = 0;
                if (host != null)
                    foreach (var conn in host.conns.Values)
                        count += conn.outgoing.Count;
                return count;
            }
        }

        // Milliseconds on this machine's monotonic clock
        public static int GetNetworkTimestamp()
        {
            return (int)(long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }

        // Milliseconds since the peer stamped remoteTime, its clock set against ours at the hello
        public static int GetRemoteDelayTimeMS(int hostId, int connectionId, int remoteTime, out byte error)
        {
            Conn conn;
            lock (sync)
                conn = Find(hostId, connectionId, out error);
            if (conn == null)
                return 0;
            return Math.Max(0, GetNetworkTimestamp() - (remoteTime - conn.clockOffset));
        }

        static Host Find(int hostId, out byte error)
        {
            var host = hostId >= 0 && hostId < hosts.Count ? hosts[hostId] : null;
            error = (byte)(host == null ? NetworkError.WrongHost : NetworkError.Ok);
            return host;
        }

        static Conn Find(int hostId, int connectionId, out byte error)
        {
            var host = Find(hostId, out error);
            if (host == null)
                return null;
            if (host.conns.TryGetValue(connectionId, out var conn))
                return conn;
            error = (byte)NetworkError.WrongConnection;
            return null;
        }

        // The lowest free id from 1 (not one just dropped), or null when the host is full; call inside the lock
        static Conn NewConn(Host host, TcpClient client, IPEndPoint remote)
        {
            if (host.conns.Count >= host.topology.MaxDefaultConnections)
                return null;
            int id = 1;
            while (host.conns.ContainsKey(id) || host.closing.Contains(id))
                id++;
            var conn = new Conn { host = host, id = id, client = client, remote = remote };
            host.conns[id] = conn;
            return conn;
        }

        static void Background(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        static byte[] Frame(int channel, byte[] buffer, int size)
        {
            var frame = new byte[5 + size];
            BinaryPrimitives.WriteInt32LittleEndian(frame, 1 + size);
            frame[4] = (byte)channel;
            Buffer.BlockCopy(buffer, 0, frame, 5, size);
            return frame;
        }

        static void AcceptLoop(Host host)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = host.listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Conn conn;
                lock (sync)
                    conn = NewConn(host, client, (IPEndPoint)client.Client.RemoteEndPoint);
                if (conn == null)
                    client.Close(); // full: the peer never gets a hello and times out
                else
                    Background(() => Run(conn, 0));
            }
        }

        // Connects (outgoing), starts the writer, then reads frames until the connection ends
        static void Run(Conn conn, int connectTimeout)
        {
            bool connected = false, writing = false;
            var error = NetworkError.Ok;
            try
            {
                if (connectTimeout > 0 && !conn.client.ConnectAsync(conn.remote.Address, conn.remote.Port).Wait(connectTimeout))
                    throw new TimeoutException();
                conn.client.NoDelay = true;
                conn.client.ReceiveTimeout = (int)conn.host.topology.DefaultConfig.DisconnectTimeout;
                var stream = conn.client.GetStream();
                Background(() => WriteLoop(conn, stream));
                writing = true;

                var header = new byte[4];
                while (true)
                {
                    stream.ReadExactly(header, 0, 4);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 1 || length > MaxFrame)
                        throw new InvalidDataException();
                    var frame = new byte[length];
                    stream.ReadExactly(frame, 0, length);
                    var data = new byte[length - 1];
                    Buffer.BlockCopy(frame, 1, data, 0, data.Length);
                    if (frame[0] == Ping && data.Length == 0)
                        continue;
                    if (!connected)
                    {
                        conn.clockOffset = BinaryPrimitives.ReadInt32LittleEndian(data) - GetNetworkTimestamp();
                        connected = true;
                        Post(conn, NetworkEventType.ConnectEvent, 0, null, NetworkError.Ok);
                    }
                    else
                        Post(conn, NetworkEventType.DataEvent, frame[0], data, NetworkError.Ok);
                }
            }
            catch (EndOfStreamException)
            {
                // the peer closed
            }
            catch (Exception)
            {
                error = NetworkError.Timeout;
            }
            if (!connected)
                error = NetworkError.Timeout;
            conn.outgoing.CompleteAdding();
            if (writing)
                Release(conn);
            else
                conn.client.Close();
            Post(conn, NetworkEventType.DisconnectEvent, 0, null, error);
        }

        // Sends the hello, then what is queued; once the queue is closed and empty, ends the sending side
        static void WriteLoop(Conn conn, NetworkStream stream)
        {
            try
            {
                var stamp = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(stamp, GetNetworkTimestamp());
                stream.Write(Frame(0, stamp, 4));
                int ping = (int)conn.host.topology.DefaultConfig.PingTimeout;
                while (!conn.outgoing.IsCompleted)
                {
                    if (!conn.outgoing.TryTake(out byte[] frame, ping))
                    {
                        if (conn.outgoing.IsCompleted)
                            break;
                        frame = Frame(Ping, stamp, 0);
                    }
                    stream.Write(frame, 0, frame.Length);
                }
                conn.client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
                conn.client.Close();
            }
            Release(conn);
        }

        static void Release(Conn conn)
        {
            if (Interlocked.Decrement(ref conn.open) == 0)
                conn.client.Close();
        }

        static void Post(Conn conn, NetworkEventType type, int channel, byte[] data, NetworkError error)
        {
            conn.host.events.Enqueue(new Event { conn = conn, type = type, channel = channel, data = data, error = error });
        }
    }
}
