// A stand-in for the game's master server, which is not part of the game's code. Dedicated servers connect
// to it on the transport and send MasterPacket.Info (version, name, max players, whitelist) and
// MasterPacket.PlayerCount; it serves over HTTP on this machine the list of connected servers, the current
// version and the news, the last two from its own settings:
//   dotnet run --project stubs/Master -- [--port 5558] [--http 5580] [--version 1.0] [--news TEXT]
// GET /serverlist, /version, /news; a "test" suffix and a query on the path are ignored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine.Networking;

static class Program
{
    // MasterPacket ids
    const byte Info = 0;
    const byte PlayerCount = 1;

    class Server
    {
        public string address;
        public string version;
        public string name;
        public byte players;
        public byte max;
        public bool whitelist;
        public bool registered;
    }

    // by connection id
    static readonly SortedDictionary<int, Server> servers = new SortedDictionary<int, Server>();
    static string version = "1.0";
    static string news = "Welcome.";

    static int Main(string[] args)
    {
        int port = 5558;
        int http = 5580;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--http": http = int.Parse(args[i + 1]); break;
                case "--version": version = args[i + 1]; break;
                case "--news": news = args[i + 1]; break;
                default: Console.WriteLine("Unknown option " + args[i]); return 2;
            }
        }

        NetworkTransport.Init(new GlobalConfig());
        var config = new ConnectionConfig();
        config.AddChannel(QosType.ReliableFragmented);
        int host = NetworkTransport.AddHost(new HostTopology(config, 1000), port);
        if (host < 0)
        {
            Console.WriteLine("Cannot listen on port " + port);
            return 1;
        }

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + http + "/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            Console.WriteLine("Cannot serve HTTP on port " + http + ": " + ex.Message);
            return 1;
        }
        new Thread(() => Serve(listener)) { IsBackground = true }.Start();
        Console.WriteLine("Master: servers on port " + port + ", HTTP on http://127.0.0.1:" + http + "/, version " + version);

        var buffer = new byte[8192];
        while (true)
        {
            var e = NetworkTransport.ReceiveFromHost(host, out int connection, out _, buffer, buffer.Length, out _, out byte error);
            if (e == NetworkEventType.Nothing)
            {
                Thread.Sleep(10);
                continue;
            }
            lock (servers)
            {
                if (e == NetworkEventType.ConnectEvent)
                {
                    NetworkTransport.GetConnectionInfo(host, connection, out string address, out _, out _, out _, out error);
                    servers[connection] = new Server { address = address };
                }
                else if (e == NetworkEventType.DisconnectEvent)
                {
                    if (servers.Remove(connection, out var gone) && gone.registered)
                        Console.WriteLine("Gone: " + gone.name + " at " + gone.address);
                }
                else if (e == NetworkEventType.DataEvent && error == 0 && servers.TryGetValue(connection, out var server))
                {
                    Read(new NetworkReader(buffer), server);
                }
            }
        }
    }

    static void Read(NetworkReader reader, Server server)
    {
        try
        {
            switch (reader.ReadByte())
            {
                case Info:
                    server.version = reader.ReadString();
                    server.name = reader.ReadString();
                    server.max = reader.ReadByte();
                    server.whitelist = reader.ReadBoolean();
                    server.registered = true;
                    Console.WriteLine("Registered: " + server.name + " at " + server.address + ", version " + server.version + ", max " + server.max + (server.whitelist ? ", whitelist" : ""));
                    break;
                case PlayerCount:
                    server.players = reader.ReadByte();
                    Console.WriteLine("Players: " + server.name + " " + server.players);
                    break;
            }
        }
        catch (IndexOutOfRangeException)
        {
            Console.WriteLine("Bad message from " + server.address);
        }
    }

    // Per registered server, as ServersMenu reads it: name, address, players, max players, whitelist
    static byte[] Serverlist()
    {
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream))
        {
            lock (servers)
            {
                foreach (var server in servers.Values)
                {
                    if (!server.registered)
                        continue;
                    writer.Write(server.name);
                    writer.Write(server.address);
                    writer.Write(server.players);
                    writer.Write(server.max);
                    writer.Write(server.whitelist);
                }
            }
            writer.Flush();
            return stream.ToArray();
        }
    }

    static void Serve(HttpListener listener)
    {
        while (true)
        {
            var context = listener.GetContext();
            var path = context.Request.Url.AbsolutePath.Trim('/');
            if (path.EndsWith("test"))
                path = path.Substring(0, path.Length - 4);
            byte[] body;
            switch (path)
            {
                case "serverlist": body = Serverlist(); break;
                case "version": body = Encoding.UTF8.GetBytes(version); break;
                case "news": body = Encoding.UTF8.GetBytes(news); break;
                default: body = null; break;
            }
            var response = context.Response;
            if (body == null)
            {
                response.StatusCode = 404;
                body = new byte[0];
            }
            response.ContentType = path == "serverlist" ? "application/octet-stream" : "text/plain; charset=utf-8";
            response.ContentLength64 = body.Length;
            try
            {
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }
    }
}
