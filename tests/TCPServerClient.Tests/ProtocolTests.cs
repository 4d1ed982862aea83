/*
 * Exercises the AES protocol layer end to end over loopback. It covers request/reply pairing with
 * WriteForReplying, and delivery of APacket, registered Packet subclasses, SPacketClass types and
 * raw bytes in both directions. It also covers reading packets whose handler returns false, and
 * the invalid-packet callback. Each test logs in through Login.Connect and closes the client
 * before ending the server.
 */
using System.Collections.Concurrent;
using CsCPOH;
using CsSCPOH;
using Xunit;

namespace TCPServerClient.Tests;

/// <summary>
/// Packet subclass sent both ways once registered with AddProtocolClass; its public fields are what
/// the assertions compare.
/// </summary>
public class ChatPacket : Packet
{
    public string text;
    public int number;
}

public class NotePacket : Packet
{
    public string note;
}

public class Score : SPacketClass
{
    public string player;
    public long points;
}

public class ProtocolTests
{
    [Fact]
    public void PingIsAnsweredThroughWriteForReplying()
    {
        var server = new AESProtocolServer(Loopback.FreePort());
        server.ReceivedAPacket = (s, cc, p) =>
        {
            // The reply reuses the request's packetId and echoes count, and the test relies on
            // that to reach the WriteForReplying callback with the original ping.
            var pong = new APacket("pong", true, p.GetShort("packetId").Value);
            pong.SetObject("count", p.GetShort("count"));
            cc.Write(pong);
            return true;
        };
        var client = new AESProtocolClient();
        try
        {
            Login.Connect(server, client);
            var ping = new APacket("ping");
            ping.SetObject("count", (short)5);
            APacket reply = null, original = null;
            client.WriteForReplying(ping, (r, o) => { reply = r; original = o; });
            Assert.True(Loopback.Until(() => original != null));
            Assert.Same(ping, original);
            // WriteForReplying gave the ping a negative packetId before sending it.
            Assert.True(ping.GetShort("packetId") < 0);
            Assert.Equal("pong", reply.Name);
            Assert.Equal((short)5, reply.GetShort("count"));
        }
        finally
        {
            client.Close();
            server.End();
        }
    }

    [Fact]
    public void EveryPacketKindTravelsBothWaysAndUnhandedOnesWait()
    {
        // Registers ChatPacket so it can be sent and decoded as its own type.
        AESProtocolServer.AddProtocolClass(typeof(ChatPacket));
        var server = new AESProtocolServer(Loopback.FreePort());
        var client = new AESProtocolClient();
        var atServer = new ConcurrentQueue<object>();
        var atClient = new ConcurrentQueue<object>();
        // Handlers that return false leave the packet unhandled. The "keep" APacket and a Score
        // with negative points are later fetched with ReadPacketObject and readSimplePacket
        // instead.
        server.ReceivedAPacket = (s, c, p) => p.Name != "keep" && Add(atServer, p);
        server.ReceivedPacket = (s, c, p) => Add(atServer, p);
        server.ReceivedSimplePacket = (s, c, p) => ((Score)p).points >= 0 && Add(atServer, p);
        server.ReceivedRawPacket = (s, c, p) => Add(atServer, p);
        client.ReceivedAPacket = (c, p) => Add(atClient, p);
        client.ReceivedPacket = (c, p) => Add(atClient, p);
        client.ReceivedSimplePacket = (c, p) => Add(atClient, p);
        client.ReceivedRawPacket = (c, p) => Add(atClient, p);
        try
        {
            var cc = Login.Connect(server, client);
            client.Write(new APacket("hello"));
            client.Write(new ChatPacket { text = "hi", number = 3 });
            client.Write(new Score { player = "bob", points = 10 }, true);
            client.WriteCustom([9, 8]);
            Assert.True(Loopback.Until(() => atServer.Count == 4));
            // Arrival order matches write order, which AssertKinds checks by index.
            AssertKinds(atServer.ToArray());

            cc.Write(new APacket("hello"));
            cc.Write(new ChatPacket { text = "hi", number = 3 });
            cc.Write(new Score { player = "bob", points = 10 }, true);
            cc.WriteCustorm([9, 8]);
            Assert.True(Loopback.Until(() => atClient.Count == 4));
            AssertKinds(atClient.ToArray());

            // どのハンドラも受け取らないパケットはReadPacketObject / readSimplePacketで読める
            client.Write(new APacket("keep"));
            IProtocolBase kept = null;
            // ReadPacketObject returns null until the unhandled packet is available, so it is
            // polled.
            Assert.True(Loopback.Until(() => (kept = cc.ReadPacketObject()) != null));
            Assert.Equal("keep", ((APacket)kept).Name);
            client.Write(new Score { player = "eve", points = -1 }, true);
            SPacketClass simple = null;
            Assert.True(Loopback.Until(() => (simple = cc.readSimplePacket(false)) != null));
            Assert.Equal("eve", ((Score)simple).player);
        }
        finally
        {
            client.Close();
            server.End();
        }
    }

    [Fact]
    public void RepliesReachPacketAndSimplePacketCallbacks()
    {
        AESProtocolClient.AddAllProtocolClasses(this);
        var server = new AESProtocolServer(Loopback.FreePort());
        server.ReceivedPacket = (s, cc, p) =>
        {
            // Copying packetId into the reply lets the client's WriteForReplying callback fire;
            // the Score reply does the same with PacketId.
            cc.Write(new NotePacket { packetId = p.packetId, note = "re:" + ((NotePacket)p).note });
            return true;
        };
        server.ReceivedSimplePacket = (s, cc, p) =>
        {
            cc.Write(new Score { PacketId = p.PacketId, player = "server", points = ((Score)p).points + 1 }, true);
            return true;
        };
        var client = new AESProtocolClient();
        try
        {
            Login.Connect(server, client);
            Packet noteReply = null;
            SPacketClass scoreReply = null;
            client.WriteForReplying(new NotePacket { note = "a" }, (r, o) => noteReply = r);
            client.WriteForReplying(new Score { points = 41 }, true, (r, o) => scoreReply = r);
            Assert.True(Loopback.Until(() => noteReply != null && scoreReply != null));
            Assert.Equal("re:a", ((NotePacket)noteReply).note);
            Assert.True(noteReply.packetId < 0);
            // 41 was sent and the server adds 1, so 42 comes back.
            Assert.Equal(42, ((Score)scoreReply).points);
        }
        finally
        {
            client.Close();
            server.End();
        }
    }

    [Fact]
    public void UndecodableBytesRaiseReceivedInvalidPacket()
    {
        var server = new AESProtocolServer(Loopback.FreePort());
        var client = new AESProtocolClient();
        int serverInvalid = 0, clientInvalid = 0;
        server.ReceivedInvalidPacket = (s, c, count, p) => { serverInvalid = count; return false; };
        client.ReceivedInvalidPacket = (c, count) => { clientInvalid = count; return false; };
        try
        {
            var cc = Login.Connect(server, client);
            // Three bytes sent as a plain packet do not decode as a protocol packet, so each
            // side's invalid-packet handler runs once with a count of 1.
            client.Write([1, 2, 3]);
            cc.Write([1, 2, 3]);
            Assert.True(Loopback.Until(() => serverInvalid == 1 && clientInvalid == 1));
        }
        finally
        {
            client.Close();
            server.End();
        }
    }

    /// <summary>
    /// Returns true so it can follow &amp;&amp; in the handler lambdas and mark the packet as
    /// handled.
    /// </summary>
    private static bool Add(ConcurrentQueue<object> queue, object packet)
    {
        queue.Enqueue(packet);
        return true;
    }

    /// <summary>
    /// Index order is hello, ChatPacket, Score, then raw bytes, matching the order in which the
    /// packets were written.
    /// </summary>
    private static void AssertKinds(object[] got)
    {
        Assert.Equal("hello", Assert.IsType<APacket>(got[0]).Name);
        var chat = Assert.IsType<ChatPacket>(got[1]);
        Assert.Equal(("hi", 3), (chat.text, chat.number));
        var score = Assert.IsType<Score>(got[2]);
        Assert.Equal(("bob", 10L), (score.player, score.points));
        Assert.Equal(new byte[] { 9, 8 }, got[3]);
    }
}
