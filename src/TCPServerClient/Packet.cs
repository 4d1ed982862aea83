/*
 * Abstract base for typed packets with packetId and cipher as plain fields; id 0 means the client
 * assigns one when writing, and cipher defaults to true.
 */
using CsCPOH;
using CsSCPOH;

namespace TCPServerClient;

public abstract class Packet : PacketClass
{
    public short packetId = 0;
    public bool cipher = true;
    public Packet()
    {
    }
    public Packet(Packet packet)
    {
        cipher = packet.cipher;
        packetId = packet.packetId;
    }
    public Packet(bool cipher, short packetId = 0)
    {
        this.cipher = cipher;
        this.packetId = packetId;
    }
}
