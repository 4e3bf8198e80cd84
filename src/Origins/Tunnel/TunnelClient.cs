using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Origins.Tunnel
{
    // The player's end of the tunnel: loopback listeners for the game's ports, each accepted
    // connection carried as one stream of a Channel to the gateway over one UDP socket.
    //
    // A session opens with a hello (u32 0, then this side's connection number) sent every 250ms
    // until the gateway's welcome (this side's number, then the gateway's) comes back.
    public sealed class TunnelClient : IDisposable
    {
        public const int HelloMs = 250;
        public const int WelcomeMs = 3000;
        public const int TickMs = 5;

        public Action<string> Log;

        readonly object m_sync = new object();
        readonly IPEndPoint m_gateway;
        readonly int[] m_ports;
        readonly int m_gamePort;
        readonly Socket m_udp;
        readonly Dictionary<int, TcpListener> m_listeners = new Dictionary<int, TcpListener>();
        readonly Dictionary<ushort, Bridge> m_bridges = new Dictionary<ushort, Bridge>();
        readonly Timer m_timer;
        readonly Random m_random = new Random();
        Channel m_channel;
        uint m_id;
        TaskCompletionSource<bool> m_welcome;
        ushort m_nextStream;
        bool m_lost;
        bool m_disposed;

        public TunnelClient(IPEndPoint gateway, int[] ports, int gamePort)
        {
            m_gateway = gateway;
            m_ports = ports;
            m_gamePort = gamePort;
            m_udp = new Socket(gateway.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            m_timer = new Timer(delegate { Tick(); });
        }

        public bool IsUp { get { lock (m_sync) return m_channel != null && !m_channel.IsDead(Clock.NowMs); } }

        public int RttMs { get { lock (m_sync) return m_channel == null ? -1 : m_channel.RttMs; } }

        public int LocalPort(int port)
        {
            TcpListener listener;
            return m_listeners.TryGetValue(port, out listener) ? ((IPEndPoint)listener.LocalEndpoint).Port : 0;
        }

        public string Stats() { lock (m_sync) return m_channel == null ? "no tunnel session" : m_channel.Stats(); }

        public Task<bool> StartAsync()
        {
            foreach (var port in m_ports.Distinct())
            {
                var listener = new TcpListener(IPAddress.Loopback, port == m_gamePort ? port : 0);
                // The game port keeps its own number when it is free on this machine.
                try { listener.Start(); }
                catch (SocketException)
                {
                    listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                }
                m_listeners[port] = listener;
                AcceptLoopAsync(listener, port);
            }
            m_udp.Bind(new IPEndPoint(m_gateway.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0));
            new Thread(ReceiveLoop) { IsBackground = true, Name = "tunnel" }.Start();
            m_timer.Change(TickMs, TickMs);
            return OpenSessionAsync();
        }

        public Task<bool> EnsureSessionAsync() { return IsUp ? Task.FromResult(true) : OpenSessionAsync(); }

        async Task<bool> OpenSessionAsync()
        {
            var hello = new byte[8];
            TaskCompletionSource<bool> welcome;
            lock (m_sync)
            {
                EndSession();
                do m_id = (uint)m_random.Next(); while (m_id == 0);
                Wire.PutU32(hello, 4, m_id);
                m_welcome = welcome = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            var deadline = Clock.NowMs + WelcomeMs;
            while (!welcome.Task.IsCompleted && Clock.NowMs < deadline)
            {
                try { m_udp.SendTo(hello, m_gateway); }
                catch (SocketException) { }
                await Task.WhenAny(welcome.Task, Task.Delay(HelloMs)).ConfigureAwait(false);
            }
            if (!welcome.Task.IsCompleted) return false;
            Log?.Invoke("tunnel: session open with " + m_gateway);
            return true;
        }

        void ReceiveLoop()
        {
            var buffer = new byte[Wire.MaxDatagram];
            while (true)
            {
                int length;
                try { length = m_udp.Receive(buffer); }
                catch (Exception)
                {
                    // An ICMP error from an earlier send surfaces here; only closing ends the loop.
                    lock (m_sync) if (m_disposed) return;
                    continue;
                }
                if (length < Wire.HeaderSize) continue;
                Channel channel;
                lock (m_sync)
                {
                    if (m_id == 0 || Wire.U32(buffer, 0) != m_id) continue;
                    if (m_channel == null && length == 8)
                    {
                        var header = new byte[Wire.HeaderSize];
                        Buffer.BlockCopy(buffer, 4, header, 0, Wire.HeaderSize);
                        m_channel = NewChannel(header);
                        m_lost = false;
                        m_welcome.TrySetResult(true);
                        continue;
                    }
                    channel = m_channel;
                }
                if (channel != null) channel.OnDatagram(buffer, length, Clock.NowMs);
            }
        }

        Channel NewChannel(byte[] header)
        {
            var channel = new Channel(m_sync, header, delegate (byte[] bytes, int length)
            {
                try { m_udp.SendTo(bytes, 0, length, SocketFlags.None, m_gateway); }
                catch (Exception) { }
            }, Clock.NowMs);
            // Channel raises these inside m_sync, which Bridge.Deliver expects its caller to hold.
            channel.Received = delegate (ushort stream, byte[] data)
            {
                Bridge bridge;
                if (m_bridges.TryGetValue(stream, out bridge)) bridge.Deliver(data);
            };
            channel.Closed = delegate (ushort stream, bool reset)
            {
                Bridge bridge;
                if (m_bridges.TryGetValue(stream, out bridge)) bridge.PeerClosed(reset);
            };
            return channel;
        }

        async Task AcceptLoopAsync(TcpListener listener, int port)
        {
            while (true)
            {
                Socket socket;
                try { socket = await listener.AcceptSocketAsync().ConfigureAwait(false); }
                catch (Exception) { return; } // the listener was stopped
                Bridge bridge = null;
                lock (m_sync)
                {
                    if (m_channel != null && !m_channel.IsDead(Clock.NowMs))
                    {
                        bridge = new Bridge(m_channel, m_sync, ++m_nextStream);
                        bridge.Ended = delegate (Bridge ended) { lock (m_sync) m_bridges.Remove(ended.Id); };
                        m_bridges[bridge.Id] = bridge;
                        m_channel.Open(bridge.Id, (ushort)port, Clock.NowMs);
                    }
                }
                if (bridge != null) bridge.Attach(socket);
                else socket.Close();
            }
        }

        void Tick()
        {
            var now = Clock.NowMs;
            Channel channel;
            lock (m_sync)
            {
                channel = m_channel;
                if (channel == null) return;
                channel.Tick(now);
                if (m_lost || !channel.IsDead(now)) return;
                m_lost = true;
            }
            Log?.Invoke("tunnel: session lost: " + channel.Stats());
        }

        // Ends the bridges with a reset and shuts the channel down. The caller holds m_sync.
        void EndSession()
        {
            foreach (var bridge in m_bridges.Values.ToArray()) bridge.Close(true);
            m_bridges.Clear();
            if (m_channel != null) m_channel.Shutdown();
            m_channel = null;
        }

        public void Dispose()
        {
            lock (m_sync)
            {
                if (m_disposed) return;
                m_disposed = true;
                EndSession();
            }
            foreach (var listener in m_listeners.Values) listener.Stop();
            m_timer.Dispose();
            m_udp.Close();
        }
    }
}
