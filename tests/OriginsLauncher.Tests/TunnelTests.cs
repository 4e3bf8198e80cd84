/*
 * Runs TunnelClient and GameRoute against a real Gateway in front of stub servers, which report
 * two listening ports. The first Fact lets GameRoute open a tunnel and pushes more than two
 * Channel windows of random bytes through it, expecting them echoed back. The second drives a
 * TunnelClient directly to check half-close and reset handling. The third points a TunnelClient at
 * a UDP socket that never answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Origins.Tunnel;
using Xunit;

namespace OriginsLauncher.Tests
{
    public class TunnelTests
    {
        [Fact]
        public async Task GameRouteCarriesTheLoginConnectionThroughTheGateway()
        {
            string[] ports, update;
            using (var servers = Stubs.Start("servers.py", out ports, 0, 0))
            using (var gateway = new Gateway(0, ports.Select(int.Parse)))
            using (var web = Stubs.Start("update_server.py", out update, Stubs.Folder(), 0, ports[0], gateway.Port, ports[1]))
            {
                try
                {
                    Environment.SetEnvironmentVariable("ORIGINS_UPDATE_URL", "http://127.0.0.1:" + update[0] + "/");
                    var manifest = new Manifest { Servers = new Dictionary<string, string> { { "en", "127.0.0.1:" + ports[0] } } };
                    using (var route = await GameRoute.OpenAsync(new Updater(new Config(Stubs.Folder())), manifest, "en", null, CancellationToken.None))
                    {
                        Assert.True(route.Tunneled);
                        // The route hands out a local address in place of the manifest's login
                        // address.
                        Assert.NotEqual("127.0.0.1:" + ports[0], route.Address);
                        // Sized past two Channel windows plus an uneven remainder, so the transfer
                        // cannot fit in one window and ends on a partial one.
                        var payload = new byte[Channel.WindowBytes * 2 + 12345];
                        new Random(7).NextBytes(payload);
                        using (var client = new TcpClient())
                        {
                            await client.ConnectAsync(IPAddress.Loopback, int.Parse(route.Address.Split(':')[1]));
                            var stream = client.GetStream();
                            // The write is started without awaiting so that reading runs alongside
                            // it; writing everything first could stall once the echoed bytes fill
                            // the buffers on both sides.
                            var writing = stream.WriteAsync(payload, 0, payload.Length);
                            var echoed = new byte[payload.Length];
                            for (int read = 0, got; read < echoed.Length; read += got)
                                Assert.NotEqual(0, got = await stream.ReadAsync(echoed, read, echoed.Length - read));
                            await writing;
                            Assert.Equal(payload, echoed);
                        }
                    }
                }
                finally { servers.Kill(); web.Kill(); }
            }
        }

        [Fact]
        public async Task ALocalConnectionEndsAsItsFarSideDoes()
        {
            string[] ports;
            using (var servers = Stubs.Start("servers.py", out ports, 0, 0))
            using (var gateway = new Gateway(0, new[] { int.Parse(ports[0]) }))
            using (var tunnel = new TunnelClient(new IPEndPoint(IPAddress.Loopback, gateway.Port), ports.Select(int.Parse).ToArray(), 0))
            {
                try
                {
                    // StartAsync reports whether the gateway answered, and it must succeed before
                    // LocalPort is used.
                    Assert.True(await tunnel.StartAsync());
                    // Half-closed after its request, a connection still gets the whole reply.
                    using (var client = new TcpClient())
                    {
                        // LocalPort gives the local port on which the tunnel accepts connections
                        // for that remote port.
                        await client.ConnectAsync(IPAddress.Loopback, tunnel.LocalPort(int.Parse(ports[0])));
                        var request = new byte[100000];
                        new Random(3).NextBytes(request);
                        await client.GetStream().WriteAsync(request, 0, request.Length);
                        // Shutdown on the send side ends the request while leaving the read side
                        // open; CopyToAsync returns only when the far side closes too.
                        client.Client.Shutdown(SocketShutdown.Send);
                        var reply = new System.IO.MemoryStream();
                        await client.GetStream().CopyToAsync(reply);
                        Assert.Equal(request, reply.ToArray());
                    }
                    // The gateway does not carry the game port, so it resets the stream, and the
                    // connection sees a reset, not an end of stream.
                    using (var client = new TcpClient())
                    {
                        // Connect blocks only until the connection is made, so the reset reaches the read.
                        client.Connect(IPAddress.Loopback, tunnel.LocalPort(int.Parse(ports[1])));
                        // A reset makes the read throw IOException, whereas a clean end of stream
                        // would return 0 and fail this assertion.
                        await Assert.ThrowsAsync<System.IO.IOException>(() => client.GetStream().ReadAsync(new byte[1], 0, 1));
                    }
                }
                finally { servers.Kill(); }
            }
        }

        [Fact]
        public async Task StartFailsWhenTheGatewayDoesNotAnswer()
        {
            using (var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var tunnel = new TunnelClient((IPEndPoint)silent.Client.LocalEndPoint, new[] { 5816 }, 5816))
            {
                Assert.False(await tunnel.StartAsync());
                // A failed start must leave IsUp false.
                Assert.False(tunnel.IsUp);
            }
        }
    }
}
