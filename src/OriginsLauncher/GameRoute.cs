/*
 * Decides how the game reaches its server and keeps that decision for the session. OpenAsync reads
 * the published account server address and returns a route without an address when there is none,
 * or a direct route when the player chose direct or no valid tunnel is advertised. Otherwise it
 * resolves the tunnel host and starts a TunnelClient that forwards the login and game ports to
 * loopback listeners, falling back to direct on any failure. Address then gives the loopback login
 * endpoint while the tunnel is up and the direct address otherwise, and WriteAddress stores it for
 * the game. PrepareAsync reopens the tunnel session before a launch, and Dispose closes the
 * tunnel.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Origins.Tunnel;

namespace OriginsLauncher
{
    /// <summary>
    /// The tunnel advertisement: the tunnel server's address, the port it accepts and the game
    /// port it carries.
    /// </summary>
    [DataContract]
    internal sealed class TunnelInfo
    {
        [DataMember(Name = "enabled")] public bool Enabled { get; set; }
        [DataMember(Name = "host")] public string Host { get; set; }
        [DataMember(Name = "port")] public int Port { get; set; }
        [DataMember(Name = "gamePort")] public int GamePort { get; set; }
    }

    /// <summary>
    /// How the next game reaches its server: directly at the published account server, or through
    /// the tunnel's loopback listeners for the login and game ports.
    /// </summary>
    internal sealed class GameRoute : IDisposable
    {
        /// <summary>
        /// Used both as the choice value that skips the tunnel and as Stats' answer when no tunnel
        /// exists.
        /// </summary>
        public const string Direct = "direct";

        private readonly string m_direct;
        private readonly TunnelClient m_tunnel;
        /// <summary>
        /// These are remote ports; their loopback counterparts are looked up through LocalPort each
        /// time they are needed.
        /// </summary>
        private readonly int m_loginTarget;
        private readonly int m_gameTarget;

        private GameRoute(string direct, TunnelClient tunnel = null, int loginTarget = 0, int gameTarget = 0)
        {
            m_direct = direct;
            m_tunnel = tunnel;
            m_loginTarget = loginTarget;
            m_gameTarget = gameTarget;
        }

        public bool Tunneled { get { return m_tunnel != null; } }

        /// <summary>The endpoint the game is sent to; null when nothing is published.</summary>
        public string Address
        {
            get
            {
                // Checked on every read, so a tunnel that has gone down sends the next login to
                // the direct address.
                if (m_tunnel == null || !m_tunnel.IsUp) return m_direct;
                return "127.0.0.1:" + m_tunnel.LocalPort(m_loginTarget);
            }
        }

        public string Stats() { return m_tunnel?.Stats() ?? Direct; }

        public bool IsLocalPort(int port)
        {
            // Port 0 never matches.
            return m_tunnel != null && port != 0 &&
                (port == m_tunnel.LocalPort(m_loginTarget) || port == m_tunnel.LocalPort(m_gameTarget));
        }

        public static async Task<GameRoute> OpenAsync(Updater updater, Manifest manifest,
            string language, string choice, CancellationToken ct)
        {
            string direct;
            // A throwing lookup and a null result both give a route whose Address is null, so
            // WriteAddress then returns false.
            try { direct = Updater.AccountServer(manifest, language); }
            catch (Exception) { return new GameRoute(null); }
            if (direct == null) return new GameRoute(null);
            // Compared ordinally and case-sensitively.
            if (choice == Direct) { Log.Write("route: direct (the player's choice)"); return new GameRoute(direct); }

            TunnelClient tunnel = null;
            try
            {
                ct.ThrowIfCancellationRequested();
                TunnelInfo info = await updater.FetchTunnelAsync(ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // A usable advertisement needs a host and both ports in the range 1 to 65535.
                if (info == null || !info.Enabled || string.IsNullOrEmpty(info.Host) ||
                    info.Port <= 0 || info.Port > 65535 || info.GamePort <= 0 || info.GamePort > 65535)
                {
                    Log.Write("route: direct (no tunnel published)");
                    return new GameRoute(direct);
                }
                // The login port is the text after the last colon; "host:5816" gives 5816. A
                // non-numeric tail throws and ends in the direct fallback below.
                int loginPort = int.Parse(direct.Substring(direct.LastIndexOf(':') + 1));

                IPAddress address;
                using (CancellationTokenSource resolving =
                    CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Linked to ct, so either the caller or the 5 second limit stops the wait; the
                    // lookup itself keeps running in the background.
                    resolving.CancelAfter(5000);
                    address = await WithCancellation(ResolveAsync(info.Host), resolving.Token)
                        .ConfigureAwait(false);
                }
                // After a timed-out resolve has thrown, this separately checks whether the caller
                // cancelled during the lookup.
                ct.ThrowIfCancellationRequested();
                IPEndPoint gateway = new IPEndPoint(address, info.Port);
                tunnel = new TunnelClient(gateway, new[] { loginPort, info.GamePort }, info.GamePort)
                    { Log = Log.Write };
                // False means the gateway gave no answer. A cancellation here throws instead, and
                // the catch block disposes the tunnel.
                if (!await WithCancellation(tunnel.StartAsync(), ct).ConfigureAwait(false))
                {
                    tunnel.Dispose();
                    Log.Write("route: direct (the tunnel's gateway " + gateway +
                        " did not answer)");
                    return new GameRoute(direct);
                }
                Log.Write("route: tunnel via " + gateway + ": login " + loginPort + " -> 127.0.0.1:" +
                    tunnel.LocalPort(loginPort) + ", game " + info.GamePort + " -> 127.0.0.1:" +
                    tunnel.LocalPort(info.GamePort) + ", rtt " + tunnel.RttMs + " ms");
                return new GameRoute(direct, tunnel, loginPort, info.GamePort);
            }
            catch (Exception ex)
            {
                // The tunnel is assigned before StartAsync, so any failure after it is created
                // still disposes it.
                if (tunnel != null) tunnel.Dispose();
                Log.Write("route: direct (tunnel failed: " + ex.GetType().Name + ": " + ex.Message + ")");
                return new GameRoute(direct);
            }
        }

        /// <summary>Writes the endpoint the game's next login reads.</summary>
        public bool WriteAddress(Updater updater)
        {
            // Read once, so the logged address matches the written one even if the tunnel state
            // changes.
            string address = Address;
            try
            {
                if (address == null || !updater.WriteServerAddress(address)) return false;
                Log.Write("route: the game's next login goes to " + address);
                return true;
            }
            catch (Exception ex) { Log.Write("route: ini\\origins.server not written: " + ex.Message); return false; }
        }

        /// <summary>Opens the tunnel's session ahead of the game; a failure is ignored.</summary>
        public async Task PrepareAsync()
        {
            // Nothing to do without a tunnel or when it is already up.
            if (m_tunnel == null || m_tunnel.IsUp) return;
            try { await m_tunnel.EnsureSessionAsync().ConfigureAwait(false); }
            catch (Exception) { }
        }

        public void Dispose()
        {
            if (m_tunnel == null) return;
            Log.Write("route: closing the tunnel: " + m_tunnel.Stats());
            m_tunnel.Dispose();
        }

        private static async Task<IPAddress> ResolveAsync(string host)
        {
            IPAddress literal;
            if (IPAddress.TryParse(host, out literal)) return literal;
            IPAddress[] found = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            // Only the first IPv4 address is used. With none, the SocketException falls back to
            // direct in OpenAsync.
            return found.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? throw new SocketException((int)SocketError.HostNotFound);
        }

        private static async Task<T> WithCancellation<T>(Task<T> task, CancellationToken ct)
        {
            // A token that can never cancel needs no race.
            if (!ct.CanBeCanceled) return await task.ConfigureAwait(false);
            // Asynchronous continuations keep the code after WhenAny from running inline inside
            // the thread that cancels the token.
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (ct.Register(delegate { cancelled.TrySetResult(true); }))
            {
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task) ct.ThrowIfCancellationRequested();
                // Also throws when cancellation arrives just as the task finishes. An abandoned
                // task is left running.
                ct.ThrowIfCancellationRequested();
                return await task.ConfigureAwait(false);
            }
        }
    }
}
