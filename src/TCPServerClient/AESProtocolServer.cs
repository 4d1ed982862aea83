/*
 * Server-side counterpart of the protocol client. Each decoded byte array from a ClientConnection
 * is tried as a simple packet and then as a protocol object, using serializers held by that
 * connection. The result is handed to the public delegates and then the virtual hooks. Unlike the
 * client, it keeps no table of pending replies and reads no packet ids.
 */
using System.Reflection;
using CsCPOH;
using CsSCPOH;
using cssys;

namespace TCPServerClient;

public class AESProtocolServer : AESTCPServer
{
    protected short _protocolVersion;

    public Func<TCPServer, ClientConnection, Packet, bool> ReceivedPacket;
    public Func<TCPServer, ClientConnection, APacket, bool> ReceivedAPacket;
    public Func<TCPServer, ClientConnection, IProtocolBase, bool> ReceivedProtocolPacket;
    public Func<TCPServer, ClientConnection, SPacketClass, bool> ReceivedSimplePacket;
    /// <summary>
    /// APacket is registered as the auto-packet class here and again in Start.
    /// </summary>
    public AESProtocolServer(int port = DefaultPort) : base(port)
    {
        Protocol.SetAutoPacketClass(typeof(APacket));
        ProtocolVersion = BasicDefinitions.PROTOCOL_VERSION;
    }

    /// <summary>
    /// Stored only in _protocolVersion; the setter does not touch the connection serializers.
    /// </summary>
    public short ProtocolVersion
    {
        get => _protocolVersion;
        set
        {
            _protocolVersion = value;
        }
    }
    public static void AddAllProtocolClasses(object obj) => Protocol.AddAllProtocolClasses(obj);
    public static void AddAllProtocolClasses(Assembly assembly) => Protocol.AddAllProtocolClasses(assembly);
    public static void AddProtocolClass(Type type) => Protocol.AddProtocolClass(type);
    public override void Start()
    {
        Protocol.SetAutoPacketClass(typeof(APacket));
        base.Start();
    }
    public virtual bool OnReceivedPacket(ClientConnection cc, Packet packet) { return false; }
    public virtual bool OnReceivedPacket(ClientConnection cc, APacket packet) { return false; }
    public virtual bool OnReceivedPacket(ClientConnection cc, SPacketClass packet) { return false; }

    /// <summary>
    /// Returns true when a handler consumed the packet; marker-prefixed frames skip deserialization
    /// and go, minus the marker byte, to the base server.
    /// </summary>
    protected override bool OnReceivedPacket(ClientConnection cc, byte[] pkt)
    {
        if (pkt[0] != AESProtocolDefines.NonAESProtocolPacketBits)
        {
            // The read serializers are taken from the connection rather than held by the server.
            var simpleProtocol = cc.ReadSimpleProtocol;
            simpleProtocol.DeserializeOpen(pkt, -1);
            SPacketClass spacket = simpleProtocol.ReadPacket();
            simpleProtocol.Close();
            if (spacket != null)
            {
                if (ReceivedSimplePacket != null && ReceivedSimplePacket(this, cc, spacket) ||
                    OnReceivedPacket(cc, spacket))
                {
                    return true;
                }
            }
            else
            {
                try
                {
                    IProtocolBase protocol = cc.ReadProtocol.BytesToProtocolNoCompress(pkt);
                    if (protocol != null)
                    {
                        // The type checks are not chained with else: an APacket that no handler
                        // took is also tested as a Packet, and anything still unhandled goes to
                        // ReceivedProtocolPacket, whose result is returned.
                        if (protocol is APacket apacket)
                        {
                            if (ReceivedAPacket != null && ReceivedAPacket(this, cc, apacket) ||
                                OnReceivedPacket(cc, apacket))
                            {
                                return true;
                            }
                        }
                        if (protocol is Packet packet)
                        {
                            if (ReceivedPacket != null && ReceivedPacket(this, cc, packet) ||
                                OnReceivedPacket(cc, packet))
                            {
                                return true;
                            }
                        }
                        if (ReceivedProtocolPacket != null)
                        {
                            return ReceivedProtocolPacket(this, cc, protocol);
                        }
                    }
                }
                catch (SProtocolException)
                {
                    CallReceivedInvalidPacketEvent(cc, pkt);
                }
            }
            return false;
        }
        byte[] data = new byte[pkt.Length - 1];
        Buffer.BlockCopy(pkt, 1, data, 0, pkt.Length - 1);
        return base.OnReceivedPacket(cc, data);
    }

}
