// Stand-in for the operator's tunnel gateway: the far end of TunnelClient. It answers hellos with
// welcomes, keeps one Channel per session and joins each stream the client opens to a connection
// to 127.0.0.1 on the port the stream names, when that port is one it was told to carry.
// Usage: Gateway.exe UDP_PORT PORT [PORT ...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Origins.Tunnel;

public sealed class Gateway : IDisposable
{
    sealed class Session
    {
        public uint Client, Own;
        public EndPoint Remote;
        public Channel Channel;
        public readonly Dictionary<ushort, Bridge> Bridges = new Dictionary<ushort, Bridge>();
    }

    readonly object m_sync = new object();
    readonly Socket m_udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    readonly HashSet<int> m_ports;
    readonly Dictionary<uint, Session> m_byClient = new Dictionary<uint, Session>();
    readonly Dictionary<uint, Session> m_byOwn = new Dictionary<uint, Session>();
    readonly Random m_random = new Random();
    readonly Timer m_timer;

    public Gateway(int udpPort, IEnumerable<int> ports)
    {
        m_ports = new HashSet<int>(ports);
        m_udp.Bind(new IPEndPoint(IPAddress.Loopback, udpPort));
        new Thread(ReceiveLoop) { IsBackground = true }.Start();
        m_timer = new Timer(delegate { Tick(); }, null, 5, 5);
    }

    public int Port { get { return ((IPEndPoint)m_udp.LocalEndPoint).Port; } }

    public static void Main(string[] args)
    {
        using (var gateway = new Gateway(int.Parse(args[0]), args.Skip(1).Select(int.Parse)))
        {
            Console.WriteLine("gateway on 127.0.0.1:" + gateway.Port + " carrying " + string.Join(", ", args.Skip(1)));
            Thread.Sleep(Timeout.Infinite);
        }
    }

    void ReceiveLoop()
    {
        var buffer = new byte[Wire.MaxDatagram];
        while (true)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int length;
            try { length = m_udp.ReceiveFrom(buffer, ref from); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            if (length < Wire.HeaderSize) continue;
            Session session;
            lock (m_sync)
            {
                var number = Wire.U32(buffer, 0);
                if (number == 0 && length == 8)
                {
                    // A hello: the same one gets the same welcome.
                    var client = Wire.U32(buffer, 4);
                    if (!m_byClient.TryGetValue(client, out session)) session = Open(client, from);
                    var welcome = new byte[8];
                    Wire.PutU32(welcome, 0, session.Client);
                    Wire.PutU32(welcome, 4, session.Own);
                    m_udp.SendTo(welcome, from);
                    continue;
                }
                if (!m_byOwn.TryGetValue(number, out session)) continue;
            }
            session.Channel.OnDatagram(buffer, length, Clock.NowMs);
        }
    }

    Session Open(uint client, EndPoint remote)
    {
        var session = new Session { Client = client, Remote = remote };
        do session.Own = (uint)m_random.Next(); while (session.Own == 0 || m_byOwn.ContainsKey(session.Own));
        var header = new byte[Wire.HeaderSize];
        Wire.PutU32(header, 0, client);
        session.Channel = new Channel(m_sync, header, delegate (byte[] bytes, int length)
        {
            try { m_udp.SendTo(bytes, 0, length, SocketFlags.None, session.Remote); }
            catch (Exception) { }
        }, Clock.NowMs);
        session.Channel.Opened = delegate (ushort stream, ushort port) { Connect(session, stream, port); };
        session.Channel.Received = delegate (ushort stream, byte[] data)
        {
            Bridge bridge;
            if (session.Bridges.TryGetValue(stream, out bridge)) bridge.Deliver(data);
        };
        session.Channel.Closed = delegate (ushort stream, bool reset)
        {
            Bridge bridge;
            if (session.Bridges.TryGetValue(stream, out bridge)) bridge.PeerClosed(reset);
        };
        m_byClient[client] = m_byOwn[session.Own] = session;
        Console.WriteLine("session " + session.Own + " for " + remote);
        return session;
    }

    void Connect(Session session, ushort stream, ushort port)
    {
        // The bridge holds what arrives before its socket does.
        var bridge = new Bridge(session.Channel, m_sync, stream);
        bridge.Ended = delegate { session.Bridges.Remove(stream); };
        session.Bridges[stream] = bridge;
        if (!m_ports.Contains(port))
        {
            bridge.Close(true);
            return;
        }
        var tcp = new TcpClient();
        tcp.ConnectAsync(IPAddress.Loopback, port).ContinueWith(delegate (System.Threading.Tasks.Task connect)
        {
            if (connect.IsFaulted) bridge.Close(true);
            else bridge.Attach(tcp.Client);
        });
    }

    void Tick()
    {
        var now = Clock.NowMs;
        lock (m_sync)
        {
            foreach (var session in m_byOwn.Values.ToArray())
            {
                session.Channel.Tick(now);
                if (!session.Channel.IsDead(now)) continue;
                foreach (var bridge in session.Bridges.Values.ToArray()) bridge.Close(true);
                session.Channel.Shutdown();
                m_byOwn.Remove(session.Own);
                m_byClient.Remove(session.Client);
                Console.WriteLine("session " + session.Own + " dropped");
            }
        }
    }

    public void Dispose()
    {
        m_timer.Dispose();
        m_udp.Close();
    }
}
