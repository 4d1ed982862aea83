// Stand-in for the maker's library CsSCPOH (not served by any registry): the simple-packet serializer.
using CsCPOH;

namespace CsSCPOH;

/// <summary>
/// 型とPacketIdと公開フィールドで送る簡易パケット
/// </summary>
public abstract class SPacketClass
{
    public short PacketId { get; set; }
}

/// <summary>
/// SPacketClassとバイト列の相互変換
/// 形式: 'S' 'C' 型名 PacketId 公開フィールド
/// </summary>
public class SCPOHSerializeManager
{
    private MemoryStream? _stream;
    private BinaryWriter? _writer;
    private bool _failed;
    private byte[]? _input;

    public void SerializeOpenNoCompress()
    {
        _stream = new MemoryStream();
        _writer = new BinaryWriter(_stream);
        _writer.Write((byte)'S');
        _writer.Write((byte)'C');
        _failed = false;
    }

    public void WritePacket(SPacketClass packet)
    {
        try
        {
            _writer!.Write(packet.GetType().FullName!);
            _writer.Write(packet.PacketId);
            ValueCodec.WritePairs(_writer, ValueCodec.FieldValues(packet));
        }
        catch (Exception)
        {
            _failed = true;
        }
    }

    /// <summary>書き込み中ならバイト列（失敗時はnull）を返して閉じる</summary>
    public byte[]? Close()
    {
        byte[]? bytes = _writer != null && !_failed ? _stream!.ToArray() : null;
        _writer = null;
        _stream = null;
        _input = null;
        return bytes;
    }

    public void DeserializeOpen(byte[] bytes, int size = -1)
    {
        _input = size < 0 ? bytes : bytes[..size];
    }

    /// <summary>簡易パケットでなければnullを返す</summary>
    public SPacketClass? ReadPacket()
    {
        try
        {
            using var r = new BinaryReader(new MemoryStream(_input!));
            if (r.ReadByte() != 'S' || r.ReadByte() != 'C') return null;
            string typeName = r.ReadString();
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            if (type == null || type.IsAbstract || !typeof(SPacketClass).IsAssignableFrom(type)) return null;
            var packet = (SPacketClass)Activator.CreateInstance(type)!;
            packet.PacketId = r.ReadInt16();
            foreach (var (field, value) in ValueCodec.ReadPairs(r))
            {
                type.GetField(field)!.SetValue(packet, value);
            }
            return r.BaseStream.Position == _input!.Length ? packet : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
