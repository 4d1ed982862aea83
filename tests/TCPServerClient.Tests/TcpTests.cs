/*
 * Tests the raw TCP layer over loopback: byte packets in both directions, compression of large
 * payloads, the connection limit with close and shutdown, and the framing of size headers. Some
 * tests bypass TCPClient or TCPServer with a bare socket so they can read or write the wire format
 * directly. That format is a 4-byte size, 4 header bytes whose first holds TCPHeaderBit flags,
 * then the body, with the size counting both header bytes and body.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace TCPServerClient.Tests;

public class TcpTests
{
    [Fact]
    public void RawPacketsTravelBothWays()
    {
        var server = new TCPServer(Loopback.FreePort());
        ClientConnection cc = null;
        server.NewClientConnection += (s, c) => cc = c;
        server.Start();
        var client = new TCPClient();
        var clientGot = new ConcurrentQueue<byte[]>();
        bool connected = false;
        client.Connected += c => { c.Write([1, 2, 3]); connected = true; };
        client.ReceivedRawPacket = (c, p) => { clientGot.Enqueue(p); return true; };
        try
        {
            client.Connect(Loopback.Host, server.Port);
            // Connectedの中で書いたパケットも届く
            Assert.True(Loopback.Until(() => connected && cc != null));
            byte[] atServer = null;
            // No ReceivedRawPacket handler is set on this server, so the packet is fetched by
            // polling ReadPacket until it stops returning null.
            Assert.True(Loopback.Until(() => (atServer = cc.ReadPacket()) != null));
            Assert.Equal(new byte[] { 1, 2, 3 }, atServer);

            cc.Write([4, 5]);
            Assert.True(Loopback.Until(() => clientGot.Count == 1));
            Assert.Equal(new byte[] { 4, 5 }, clientGot.Single());
        }
        finally
        {
            client.Close();
            server.End();
        }
    }

    [Fact]
    public void LargePacketsArriveByteEqualWhetherCompressibleOrNot()
    {
        var server = new TCPServer(Loopback.FreePort());
        var serverGot = new ConcurrentQueue<byte[]>();
        var connections = new ConcurrentQueue<ClientConnection>();
        server.NewClientConnection += (s, c) => connections.Enqueue(c);
        server.ReceivedRawPacket = (s, c, p) => { serverGot.Enqueue(p); return true; };
        server.Start();
        var client = new TCPClient();
        using var raw = new TcpClient();
        try
        {
            client.Connect(Loopback.Host, server.Port);
            Assert.True(Loopback.Until(() => client.IsConnected));
            // The first buffer is 4 × CompressSizeThreshold bytes cycling 0 to 6, which compress
            // well. The second is CompressSizeThreshold bytes from a Random seeded with 1, so the
            // same bytes are produced each run.
            byte[] repetitive = Enumerable.Range(0, 4 * server.CompressSizeThreshold).Select(i => (byte)(i % 7)).ToArray();
            byte[] random = new byte[server.CompressSizeThreshold];
            new Random(1).NextBytes(random);
            client.Write(repetitive);
            client.Write(random);
            Assert.True(Loopback.Until(() => serverGot.Count == 2));
            Assert.Equal(repetitive, serverGot.First());
            Assert.Equal(random, serverGot.Last());

            connections.Single().Write(repetitive);
            byte[] back = null;
            // The client has no ReceivedRawPacket handler, so the echoed packet is polled with
            // ReadPacket.
            Assert.True(Loopback.Until(() => (back = client.ReadPacket(false)) != null));
            Assert.Equal(repetitive, back);

            // 生のソケットで見ると、圧縮ビットが立ち元より小さい
            raw.Connect(Loopback.Host, server.Port);
            Assert.True(Loopback.Until(() => connections.Count == 2));
            connections.Last().Write(repetitive);
            var stream = raw.GetStream();
            var header = new byte[8];
            stream.ReadExactly(header);
            // The first 4 bytes are the frame size, which also counts the 4 header bytes. A size
            // below the payload length therefore shows the body shrank, and the fifth byte carries
            // the Compress flag.
            Assert.True(BitConverter.ToInt32(header, 0) < repetitive.Length);
            Assert.Equal(TCPHeaderBit.Compress, header[4] & TCPHeaderBit.Compress);
        }
        finally
        {
            client.Close();
            server.End();
        }
    }

    [Fact]
    public void ConnectionLimitCloseAndEnd()
    {
        // With a limit of 2, the third client is accepted by TCP and then closed by the server
        // without raising NewClientConnection.
        var server = new TCPServer(Loopback.FreePort()) { MaxClientConnectionCount = 2 };
        var opened = new ConcurrentQueue<ClientConnection>();
        var closed = new ConcurrentQueue<ClientConnection>();
        server.NewClientConnection += (s, c) => opened.Enqueue(c);
        server.ClosedClientConnection += (s, c) => closed.Enqueue(c);
        server.Start();
        var clients = Enumerable.Range(0, 3).Select(_ => new TCPClient()).ToArray();
        var clientClosed = new ConcurrentDictionary<TCPClient, bool>();
        foreach (var client in clients) client.Closed += c => clientClosed[c] = true;
        try
        {
            clients[0].Connect(Loopback.Host, server.Port);
            Assert.True(Loopback.Until(() => opened.Count == 1));
            clients[1].Connect(Loopback.Host, server.Port);
            Assert.True(Loopback.Until(() => opened.Count == 2));
            clients[2].Connect(Loopback.Host, server.Port);
            // 上限を超えたクライアントは切られる
            Assert.True(Loopback.Until(() => clientClosed.ContainsKey(clients[2])));
            Assert.Equal(2, opened.Count);

            clients[0].Close();
            Assert.True(Loopback.Until(() => closed.Contains(opened.First())));

            server.End();
            Assert.True(Loopback.Until(() => clientClosed.ContainsKey(clients[1])));
            // After End, both opened connections have been reported closed.
            Assert.True(Loopback.Until(() => closed.Distinct().Count() == 2));
        }
        finally
        {
            foreach (var client in clients) client.Close();
            server.End();
        }
    }

    [Fact]
    public void SplitSizeHeadersArriveWholeAndBadSizesClose()
    {
        // サイズヘッダを2バイトずつ分けて送る
        static byte[] Frame(int size, params byte[] body) => [.. BitConverter.GetBytes(size), .. body];
        // NoDelay sends the first 2 bytes as their own segment. The 200 ms pause makes the reader
        // see half a size field before the rest arrives.
        static void SendSplit(TcpClient raw, byte[] frame)
        {
            raw.NoDelay = true;
            raw.GetStream().Write(frame, 0, 2);
            Thread.Sleep(200);
            raw.GetStream().Write(frame, 2, frame.Length - 2);
        }
        // Size 6 covers four zero header bytes plus the body 7, 8, so the received packet is just
        // { 7, 8 }.
        byte[] packet = Frame(6, 0, 0, 0, 0, 7, 8);

        var server = new TCPServer(Loopback.FreePort());
        var serverGot = new ConcurrentQueue<byte[]>();
        var closed = new ConcurrentQueue<ClientConnection>();
        server.ReceivedRawPacket = (s, c, p) => { serverGot.Enqueue(p); return true; };
        server.ClosedClientConnection += (s, c) => closed.Enqueue(c);
        server.Start();
        var rawServer = new TcpListener(IPAddress.Loopback, 0);
        rawServer.Start();
        var client = new TCPClient();
        var clientGot = new ConcurrentQueue<byte[]>();
        bool clientClosed = false;
        client.ReceivedRawPacket = (c, p) => { clientGot.Enqueue(p); return true; };
        client.Closed += c => clientClosed = true;
        using var raw = new TcpClient();
        try
        {
            raw.Connect(Loopback.Host, server.Port);
            SendSplit(raw, packet);
            Assert.True(Loopback.Until(() => serverGot.Count == 1));
            Assert.Equal(new byte[] { 7, 8 }, serverGot.Single());
            // A size of 0 cannot hold even the 4 header bytes, and the server closes the
            // connection.
            raw.GetStream().Write(Frame(0));
            Assert.True(Loopback.Until(() => closed.Count == 1));

            client.Connect(Loopback.Host, ((IPEndPoint)rawServer.LocalEndpoint).Port);
            // Blocks until the client's pending connection is accepted, giving the raw end of the
            // link.
            using var toClient = rawServer.AcceptTcpClient();
            SendSplit(toClient, packet);
            Assert.True(Loopback.Until(() => clientGot.Count == 1));
            Assert.Equal(new byte[] { 7, 8 }, clientGot.Single());
            // A negative size makes the client close.
            toClient.GetStream().Write(Frame(-1));
            Assert.True(Loopback.Until(() => clientClosed));
        }
        finally
        {
            client.Close();
            server.End();
            rawServer.Stop();
        }
    }
}
