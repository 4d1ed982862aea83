/*
 * Three xunit tests start an AESTCPServer on a port from Loopback.FreePort, connect an
 * AESTCPClient to it with Login.Connect, and collect the raw packets each side hands to its
 * ReceivedRawPacket callback in concurrent queues that the test thread then reads. The tests check
 * three cases: matching IdCode values let packets through in both directions, a login given
 * "wrong" delivers nothing, and differing IdCode values make each side count the other's packet as
 * invalid. Every test closes the client and ends the server in a finally block, so both are shut
 * down even when an assertion throws.
 */
using System.Collections.Concurrent;
using Xunit;

namespace TCPServerClient.Tests;

public class AesTests
{
    [Fact]
    public void LoggedInClientExchangesEncryptedPackets()
    {
        // Both ends get the same IdCode, "shared"; the third test gives them different ones.
        var server = new AESTCPServer(Loopback.FreePort()) { IdCode = "shared" };
        var client = new AESTCPClient { IdCode = "shared" };
        var serverGot = new ConcurrentQueue<byte[]>();
        var clientGot = new ConcurrentQueue<byte[]>();
        server.ReceivedRawPacket = (s, c, p) => { serverGot.Enqueue(p); return true; };
        client.ReceivedRawPacket = (c, p) => { clientGot.Enqueue(p); return true; };
        try
        {
            var cc = Login.Connect(server, client);
            Assert.True(client.IsAuthenticated);
            Assert.True(cc.IsAuthenticated);
            // The 3000-byte payload is 0,1,2,3,4 repeated, so the assertions compare both length
            // and content.
            byte[] large = Enumerable.Range(0, 3000).Select(i => (byte)(i % 5)).ToArray();

            client.Write([7, 8, 9], -1, true);
            client.Write(large, -1, true);
            // The server's queue must hold exactly two packets, the 3-byte one first and the large
            // one last, which checks that they arrive in the order they were written.
            Assert.True(Loopback.Until(() => serverGot.Count == 2));
            Assert.Equal(new byte[] { 7, 8, 9 }, serverGot.First());
            Assert.Equal(large, serverGot.Last());

            // The reverse direction sends the same large payload from the server's
            // ClientConnection to the client.
            cc.Write(large, -1, true);
            Assert.True(Loopback.Until(() => clientGot.Count == 1));
            Assert.Equal(large, clientGot.Single());
        }
        finally
        {
            client.Close();
            server.End();
        }
    }

    [Fact]
    public void RefusedClientPacketsAreNotDelivered()
    {
        var server = new AESTCPServer(Loopback.FreePort());
        var client = new AESTCPClient();
        var serverGot = new ConcurrentQueue<byte[]>();
        server.ReceivedRawPacket = (s, c, p) => { serverGot.Enqueue(p); return true; };
        try
        {
            // The third argument "wrong" is the only difference from the first test's login, and
            // the client is expected to stay unauthenticated.
            var cc = Login.Connect(server, client, "wrong");
            Assert.False(client.IsAuthenticated);
            // One write passes true as the last argument and the other false, so neither form may
            // get through.
            client.Write([1], -1, true);
            client.Write([2], -1, false);
            // There is no condition that signals a packet never arriving, so the test sleeps for a
            // fixed second before checking that the queue is still empty.
            Thread.Sleep(1000);
            Assert.Empty(serverGot);
            Assert.Null(cc.ReadPacket());
        }
        finally
        {
            client.Close();
            server.End();
        }
    }

    [Fact]
    public void PacketsOfAnotherIdCodeAreInvalid()
    {
        var server = new AESTCPServer(Loopback.FreePort()) { IdCode = "server" };
        var client = new AESTCPClient { IdCode = "client" };
        var serverGot = new ConcurrentQueue<byte[]>();
        // These counters are set from the invalid-packet callbacks, and the wait below needs each
        // to reach exactly 1.
        int serverInvalid = 0, clientInvalid = 0;
        server.ReceivedRawPacket = (s, c, p) => { serverGot.Enqueue(p); return true; };
        server.ReceivedInvalidPacket = (s, c, count, p) => { serverInvalid = count; return false; };
        client.ReceivedInvalidPacket = (c, count) => { clientInvalid = count; return false; };
        try
        {
            var cc = Login.Connect(server, client);
            client.Write([1], -1, true);
            cc.Write([2], -1, true);
            // Each side sends one packet under its own IdCode, so each receiver should report a
            // count of 1 and nothing should reach the raw queue.
            Assert.True(Loopback.Until(() => serverInvalid == 1 && clientInvalid == 1));
            Assert.Empty(serverGot);
            Assert.Null(client.ReadPacket(false));
        }
        finally
        {
            client.Close();
            server.End();
        }
    }
}
