/*
 * Layers a packet protocol with request/reply matching on top of the encrypted TCP client.
 * Outgoing packets of three kinds (Packet, APacket, SPacketClass) are serialized by the write-side
 * serializers and sent through the base byte Write. Incoming byte arrays are tried first as simple
 * packets and then as protocol objects. Each is routed either to a pending reply entry or to the
 * public delegates and then the virtual hooks. Request ids are positive and reply ids negative,
 * each drawn from its own Interlocked counter, so a negative id on arrival marks a reply. Pending
 * replies stay in a concurrent dictionary keyed by that id until the answer arrives or the timer
 * expires them.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using CsCPOH;
using CsSCPOH;
using cssys;

namespace TCPServerClient;

public class AESProtocolClient : AESTCPClient
{
    /// <summary>
    /// One outstanding request waiting for its reply: the sent packet, at most one non-null
    /// callback matching its kind, and the tick count at creation that the timeout is measured
    /// from.
    /// </summary>
    protected class PacketNode
    {
        public short packetId;
        public object packet;
        public Action<Packet, Packet> callback;
        public Action<APacket, APacket> acallback;
        public Action<SPacketClass, SPacketClass> scallback;
        public long time;

        public PacketNode(short packetId, IProtocolBase packet, Action<Packet, Packet> callback)
        {
            this.packetId = packetId;
            this.packet = packet;
            this.callback = callback;
            acallback = null;
            scallback = null;
            // Creation time in milliseconds from Environment.TickCount64; isExpire compares
            // against it.
            time = Environment.TickCount64;
        }
        public PacketNode(short packetId, IProtocolBase packet, Action<APacket, APacket> callback)
        {
            this.packetId = packetId;
            this.packet = packet;
            this.callback = null;
            acallback = callback;
            scallback = null;
            time = Environment.TickCount64;
        }
        public PacketNode(short packetId, SPacketClass packet, Action<SPacketClass, SPacketClass> callback)
        {
            this.packetId = packetId;
            this.packet = packet;
            this.callback = null;
            this.acallback = null;
            scallback = callback;
            time = Environment.TickCount64;
        }
        /// <summary>
        /// True once the given millisecond time reaches creation time plus the 10 s timeout; e.g. a
        /// node created at 5000 expires for any time of 15000 or more.
        /// </summary>
        public bool isExpire(long time)
        {
            return time >= this.time + PacketForReplyingTimeoutInSeconds * 1000;
        }
    }

    protected const int PacketForReplyingTimeoutInSeconds = 10;
    /// <summary>
    /// These delegates are tried before the matching virtual OnReceivedPacket hook; returning true
    /// marks the packet handled and the hook is then skipped.
    /// </summary>
    public Func<TCPClient, Packet, bool> ReceivedPacket;
    public Func<TCPClient, APacket, bool> ReceivedAPacket;
    public Func<TCPClient, IProtocolBase, bool> ReceivedProtocolPacket;
    public Func<TCPClient, SPacketClass, bool> ReceivedSimplePacket;

    /// <summary>
    /// Writing uses the _w instances and reading uses the _r instances; ProtocolVersion keeps both
    /// Protocol objects in step.
    /// </summary>
    protected Protocol _wprotocol = new Protocol();
    protected Protocol _rprotocol = new Protocol();
    protected SCPOHSerializeManager _wsprotocol= new SCPOHSerializeManager();
    protected SCPOHSerializeManager _rsprotocol = new SCPOHSerializeManager();
    /// <summary>
    /// Pending requests keyed by their negative reply id; entries are added in WriteForReplying and
    /// removed by ProcessReplyPacket or OnTimerProcess.
    /// </summary>
    private ConcurrentDictionary<short, PacketNode> _packetsForReplying = new ConcurrentDictionary<short, PacketNode>();
    /// <summary>
    /// Both counters are advanced by Interlocked.Increment before use, so the first request id is 2
    /// and the first reply id is -3.
    /// </summary>
    protected int _nextPacketId = 1;
    protected int _nextReplyPacketId = 2;

    public AESProtocolClient(int port = DefaultPort) : base(port)
    {
        ProtocolVersion = BasicDefinitions.PROTOCOL_VERSION;
    }
    /// <summary>
    /// Setting the version writes it into both the read and the write Protocol objects; reading
    /// returns the write side's value.
    /// </summary>
    public short ProtocolVersion
    {
        get => _wprotocol.ProtocolVersion;
        set
        {
            _wprotocol.ProtocolVersion = value;
            _rprotocol.ProtocolVersion = value;
        }
    }
    public static void AddAllProtocolClasses(object obj) => Protocol.AddAllProtocolClasses(obj);
    public static void AddAllProtocolClasses(Assembly assembly) => Protocol.AddAllProtocolClasses(assembly);
    public static void AddProtocolClass(Type type) => Protocol.AddProtocolClass(type);

    public override void Connect(string host, int port = DefaultPort)
    {
        // Registers APacket as the class for automatically decoded packets before the connection
        // is opened.
        Protocol.SetAutoPacketClass(typeof(APacket));
        base.Connect(host, port);
    }
    /// <summary>
    /// バイナリのパケットを送信する
    /// </summary>
    /// <param name="pkt">送信パケット</param>
    /// <param name="size">バイト数(-1:送信パケットのバイト数)</param>
    /// <param name="crypt">暗号化の有無</param>
    public void WriteCustom(byte[] pkt, int size = -1, bool crypt = true)
    {
        // A negative size means the whole array; e.g. a 3-byte pkt becomes a 4-byte frame whose
        // first byte is the non-protocol marker, which OnReceivedPacket strips before handing the
        // rest to the base handler.
        if (size < 0) size = pkt.Length;
        byte[] array = new byte[size + 1];
        array[0] = AESProtocolDefines.NonAESProtocolPacketBits;
        Buffer.BlockCopy(pkt, 0, array, 1, size);
        this.Write(array, -1, crypt);
    }
    /// <summary>
    /// Serializes without compression and sends through the base byte Write; when _writePackets is
    /// null nothing is sent and no error is raised. Serializer failures surface as a plain
    /// Exception wrapping the SProtocolException.
    /// </summary>
    public void Write(IProtocolBase pkt, bool crypt)
    {
        if (_writePackets != null)
        {
            try
            {
                byte[] bytes = _wprotocol.ProtocolToBytesNoCompress(pkt);
                Write(bytes, -1, crypt);
            }
            catch (SProtocolException exp)
            {
                throw new Exception("Failed to serealize packet.", exp);
            }
        }
    }
    public void Write(Packet pkt)
    {
        // Id 0 means unassigned: a fresh positive request id is filled in, while an id that is
        // already set, such as a negative reply id, is kept.
        if (pkt.packetId == 0) pkt.packetId = GetNextPacketId();
        this.Write(pkt, pkt.cipher);
    }
    public void Write(APacket pkt)
    {
        if (pkt.GetShort("packetId") == 0) pkt.SetObject("packetId", GetNextPacketId());
        // GetBoolean returns a nullable whose Value is read directly; the APacket constructors set
        // the cipher field.
        this.Write(pkt, pkt.GetBoolean("cipher").Value);
    }
    /// <summary>
    /// Uses the open/write/close cycle of the write-side simple serializer, and a null result from
    /// Close is reported as an exception. As in the other overloads, no id is assigned and nothing
    /// is sent when _writePackets is null.
    /// </summary>
    public void Write(SPacketClass pkt, bool crypt)
    {
        if (_writePackets != null)
        {
            if (pkt.PacketId == 0) pkt.PacketId = GetNextPacketId();
            _wsprotocol.SerializeOpenNoCompress();
            _wsprotocol.WritePacket(pkt);
            byte[] bytes = _wsprotocol.Close();
            if (bytes != null)
            {
                Write(bytes, -1, crypt);
            }
            else
            {
                throw new Exception("Failed to serealize packet.");
            }
        }
    }
    public void WriteForReplying(Packet pkt, Action<Packet, Packet> callback)
    {
        // Replaces any id the packet had with a fresh negative reply id before registering it.
        short packetId = GetNextReplyPacketId();
        pkt.packetId = packetId;
        WriteForReplying(pkt, callback, pkt.cipher, packetId);
    }
    public void WriteForReplying(APacket pkt, Action<APacket, APacket> callback)
    {
        short packetId = GetNextReplyPacketId();
        pkt.SetObject("packetId", packetId);
        WriteForReplying(pkt, callback, pkt.GetBoolean("cipher").Value, packetId);
    }
    public void WriteForReplying(SPacketClass pkt, bool crypt, Action<SPacketClass, SPacketClass> callback)
    {
        short packetId = GetNextReplyPacketId();
        pkt.PacketId = packetId;
        // Reply ids must be negative and not already pending; a duplicate can only arise after the
        // counter wraps while an old request is still waiting.
        if (packetId >= 0 || _packetsForReplying.ContainsKey(packetId))
        {
            throw new ArgumentException("Illegal packet id '" + packetId.ToString() + "'.");
        }
        // Registered before sending so that a reply arriving at once still finds its entry; the
        // callback later receives (reply, original request).
        _packetsForReplying.TryAdd(packetId, new PacketNode(packetId, pkt, callback));
        Write(pkt, crypt);
    }
    protected void WriteForReplying(Packet pkt, Action<Packet, Packet> callback, bool crypt, short packetId)
    {
        if (packetId >= 0 || _packetsForReplying.ContainsKey(packetId))
        {
            throw new ArgumentException("Illegal packet id '" + packetId.ToString() + "'.");
        }
        _packetsForReplying.TryAdd(packetId, new PacketNode(packetId, pkt, callback));
        Write(pkt, crypt);
    }
    protected void WriteForReplying(APacket pkt, Action<APacket, APacket> acallback, bool crypt, short packetId)
    {
        if (packetId >= 0 || _packetsForReplying.ContainsKey(packetId))
        {
            throw new ArgumentException("Illegal packet id '" + packetId.ToString() + "'.");
        }
        _packetsForReplying.TryAdd(packetId, new PacketNode(packetId, pkt, acallback));
        Write(pkt, crypt);
    }
    /// <summary>
    /// Fallback hooks for subclasses: the plain ones see unsolicited packets their delegate did not
    /// handle, and the Reply ones see replies whose pending entry had no callback of the matching
    /// kind.
    /// </summary>
    protected virtual bool OnReceivedPacket(Packet packet) { return false; }
    protected virtual bool OnReceivedPacket(APacket packet) { return false; }
    protected virtual bool OnReceivedPacket(SPacketClass packet) { return false; }
    protected virtual bool OnReceivedReplyPacket(Packet packet) { return false; }
    protected virtual bool OnReceivedReplyPacket(APacket packet) { return false; }
    protected virtual bool OnReceivedReplyPacket(SPacketClass packet) { return false; }

    /// <summary>
    /// Returns true when some handler consumed the packet. A first byte equal to the non-protocol
    /// marker bypasses all deserialization; otherwise the bytes are tried as a simple packet and,
    /// if that yields null, as a protocol object.
    /// </summary>
    protected override bool OnReceivedPacket(byte[] pkt)
    {
        if (pkt[0] != AESProtocolDefines.NonAESProtocolPacketBits)
        {
            _rsprotocol.DeserializeOpen(pkt, -1);
            SPacketClass spacket = _rsprotocol.ReadPacket();
            _rsprotocol.Close();
            if (spacket != null)
            {
                short packetId = spacket.PacketId;
                // Negative ids are replies and always count as handled; an unknown negative id
                // throws InvalidOperationException out of this method.
                if (packetId < 0)
                {
                    ProcessReplyPacket(spacket, packetId);
                    return true;
                }
                else
                {
                    if (ReceivedSimplePacket != null && ReceivedSimplePacket(this, spacket) ||
                        OnReceivedPacket(spacket))
                    {
                        return true;
                    }
                }
            }
            else
            {
                try
                {
                    IProtocolBase protocol = _rprotocol.BytesToProtocolNoCompress(pkt);
                    if (protocol != null)
                    {
                        // APacket is tested before Packet, so an object that is both is treated as
                        // an APacket.
                        if (protocol is APacket apacket)
                        {
                            short packetId = apacket.GetShort("packetId").Value;
                            if (packetId < 0)
                            {
                                ProcessReplyPacket(apacket, packetId);
                                return true;
                            }
                            else
                            {
                                if (ReceivedAPacket != null && ReceivedAPacket(this, apacket) ||
                                    OnReceivedPacket(apacket))
                                {
                                    return true;
                                }
                            }
                        }
                        else if (protocol is Packet packet)
                        {
                            short packetId = packet.packetId;
                            if (packetId < 0)
                            {
                                ProcessReplyPacket(packet, packetId);
                                return true;
                            }
                            else
                            {
                                if (ReceivedPacket != null && ReceivedPacket(this, packet) ||
                                    OnReceivedPacket(packet))
                                {
                                    return true;
                                }
                            }
                        }
                        else if (ReceivedProtocolPacket != null)
                        {
                            return ReceivedProtocolPacket(this, protocol);
                        }
                    }
                }
                catch (SProtocolException)
                {
                    CallReceivedInvalidPacketEvent(this);
                }
            }
            return false;
        }
        // Marker-prefixed frames from WriteCustom: drop the one-byte marker and pass the raw
        // payload to the base TCPClient handling.
        byte[] data = new byte[pkt.Length - 1];
        Buffer.BlockCopy(pkt, 1, data, 0, pkt.Length - 1);
        return base.OnReceivedPacket(data);
    }
    /// <summary>
    /// パケットIdを取得する(1-32766)。
    /// </summary>
    protected short GetNextPacketId()
    {
        int id = Interlocked.Increment(ref _nextPacketId);
        if (id >= 32767)
        {
            Interlocked.Exchange(ref _nextPacketId, 1);
        }
        return (short)((id - 1) % 32767 + 1);  // 同時に呼ばれて32767を超えても1から数え直す
    }
    /// <summary>
    /// 返信用パケットIdを取得する(-2～-32767)。
    /// </summary>
    protected short GetNextReplyPacketId()
    {
        int id = Interlocked.Increment(ref _nextReplyPacketId);
        if (id >= 32766)
        {
            Interlocked.Exchange(ref _nextReplyPacketId, 2);
        }
        return (short)-((id - 2) % 32765 + 2);  // 同時に呼ばれて32766を超えても負のIdのまま
    }
    /// <summary>
    /// Removes the pending entry and calls its callback with (reply, original request). The entry
    /// is consumed even when it has no callback of this kind, and in that case
    /// OnReceivedReplyPacket gets the reply. Unknown ids throw.
    /// </summary>
    protected void ProcessReplyPacket(APacket packet, short packetId)
    {
        if (_packetsForReplying.ContainsKey(packetId))
        {
            _packetsForReplying.Remove(packetId, out var node);

            if (node.acallback != null) node.acallback(packet, (APacket)node.packet);
            else
            {
                OnReceivedReplyPacket(packet);
            }
        }
        else
        {
            throw new InvalidOperationException("Received an illegal replying packet id '" + packetId.ToString() + "'.");
        }
    }
    protected void ProcessReplyPacket(Packet packet, short packetId)
    {
        if (_packetsForReplying.ContainsKey(packetId))
        {
            _packetsForReplying.Remove(packetId, out var node);

            // The cast relies on the entry having been made with a Packet callback; entries of
            // another kind have a null callback here and fall through to the hook.
            if (node.callback != null) node.callback(packet, (Packet)node.packet);
            else
            {
                OnReceivedReplyPacket(packet);
            }
        }
        else
        {
            throw new InvalidOperationException("Received an illegal replying auto-packet id '" + packetId.ToString() + "'.");
        }
    }
    protected void ProcessReplyPacket(SPacketClass packet, short packetId)
    {
        if (_packetsForReplying.ContainsKey(packetId))
        {
            _packetsForReplying.Remove(packetId, out var node);

            if (node.scallback != null) node.scallback(packet, (SPacketClass)node.packet);
            else
            {
                OnReceivedReplyPacket(packet);
            }
        }
        else
        {
            throw new InvalidOperationException("Received an illegal replying simple-packet id '" + packetId.ToString() + "'.");
        }
    }
    /// <summary>
    /// Expires pending requests older than the timeout. Each expired entry's callback is called
    /// with a null reply and the original request. The ids are collected during the scan and
    /// removed from the dictionary after it.
    /// </summary>
    protected override void OnTimerProcess(long nmillis)
    {
        List<short> removeList = new();
        foreach (PacketNode node in _packetsForReplying.Values)
        {
            if (node.isExpire(nmillis))
            {
                removeList.Add(node.packetId);
                if (node.callback != null)
                {
                    node.callback(null, (Packet)node.packet);
                }
                else if (node.acallback != null)
                {
                    node.acallback(null, (APacket)node.packet);
                }
                else if (node.scallback != null)
                {
                    node.scallback(null, (SPacketClass)node.packet);
                }
            }
        }
        foreach (short id in removeList)
        {
            _packetsForReplying.Remove(id, out var node);
        }
    }
}
