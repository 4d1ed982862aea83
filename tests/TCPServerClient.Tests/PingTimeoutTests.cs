/*
 * Pits a pinging TCPClient and TCPServer pair against two silent peers: a bare listener the client
 * connects to, and a bare socket connected to the server. Within 50 seconds the client facing the
 * listener must time out, and the server must time out only the bare socket's connection. The
 * normal pair must stay connected.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace TCPServerClient.Tests;

// 40秒かかるので他のクラスと並行して走らせる
public class PingTimeoutTests
{
    [Fact]
    public void PingsKeepPeersAliveAndSilentPeersAreDroppedAfter40Seconds()
    {
        var server = new TCPServer(Loopback.FreePort());
        var timeouted = new ConcurrentQueue<ClientConnection>();
        var connections = new ConcurrentQueue<ClientConnection>();
        server.NewClientConnection += (s, c) => connections.Enqueue(c);
        server.TimeoutClientConnection += (s, c) => timeouted.Enqueue(c);
        server.Start();

        // The listener is never accepted from or read. The TCP handshake still completes through
        // its backlog, so toSilent connects but hears nothing back.
        var silentServer = new TcpListener(IPAddress.Loopback, 0);
        silentServer.Start();
        var alive = new TCPClient();
        var toSilent = new TCPClient();
        bool aliveTimeouted = false, silentTimeouted = false;
        alive.Timeouted += c => aliveTimeouted = true;
        toSilent.Timeouted += c => silentTimeouted = true;
        using var silentClient = new TcpClient();
        try
        {
            alive.Connect(Loopback.Host, server.Port);
            toSilent.Connect(Loopback.Host, ((IPEndPoint)silentServer.LocalEndpoint).Port);
            // Waiting here makes the bare socket's connection the second one queued, which the
            // Assert.Same check relies on.
            Assert.True(Loopback.Until(() => connections.Count == 1));
            silentClient.Connect(Loopback.Host, server.Port);
            Assert.True(Loopback.Until(() => connections.Count == 2));

            Assert.True(Loopback.Until(() => silentTimeouted && timeouted.Count == 1, 50));
            Assert.Same(connections.Last(), timeouted.Single());
            Assert.False(aliveTimeouted);
            Assert.True(alive.IsConnected);
        }
        finally
        {
            alive.Close();
            toSilent.Close();
            server.End();
            silentServer.Stop();
        }
    }
}
