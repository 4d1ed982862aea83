/*
 * Sends a packet the server never answers. The reply callback must fire only after about 10
 * seconds, with a null reply and the original packet.
 */
using Xunit;

namespace TCPServerClient.Tests;

// 10秒以上かかるので他のクラスと並行して走らせる
public class ReplyTimeoutTests
{
    [Fact]
    public void UnansweredPacketGetsNullReplyAfter10Seconds()
    {
        var server = new AESProtocolServer(Loopback.FreePort());
        var client = new AESProtocolClient();
        try
        {
            Login.Connect(server, client);
            var question = new APacket("question");
            bool called = false;
            APacket reply = null, original = null;
            client.WriteForReplying(question, (r, o) => { called = true; reply = r; original = o; });
            // Nine seconds of silence, then up to six more, bracket the 10-second reply timeout.
            Thread.Sleep(9000);
            Assert.False(called);
            Assert.True(Loopback.Until(() => called, 6));
            Assert.Null(reply);
            Assert.Same(question, original);
        }
        finally
        {
            client.Close();
            server.End();
        }
    }
}
