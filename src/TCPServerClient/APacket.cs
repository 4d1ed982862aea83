/*
 * Dynamic packet class that stores its cipher flag and packet id as named fields. Cipher defaults
 * to true and the id to 0, so the client assigns an id when writing; the copy constructor carries
 * over only the name and these two fields.
 */
using CsCPOH;
using CsSCPOH;

namespace TCPServerClient;

public class APacket : PacketClass
{
    public APacket()
    {
        SetObject("cipher", true);
        SetObject("packetId", (short)0);
    }
    public APacket(string name) : base(name)
    {
        SetObject("cipher", true);
        SetObject("packetId", (short)0);
    }
    public APacket(APacket packet) : base(packet.Name)
    {
        SetObject("cipher", packet.GetBoolean("cipher"));
        SetObject("packetId", packet.GetShort("packetId"));
    }
    public APacket(string name, bool cipher, short packetId) : base(name)
    {
        SetObject("cipher", cipher);
        SetObject("packetId", packetId);
    }
}
