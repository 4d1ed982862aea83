// Stand-in for the maker's library CsCPOH (not served by any registry): the protocol-object serializer.
using System.Collections.Concurrent;
using System.Reflection;

namespace CsCPOH;

/// <summary>Protocolがバイト列に変換するオブジェクト</summary>
public interface IProtocolBase
{
}

public class ProtocolClass : IProtocolBase
{
}

/// <summary>
/// 名前と名前付きの値を持つパケット
/// </summary>
public class PacketClass : ProtocolClass
{
    private readonly ConcurrentDictionary<string, object?> _values = new();

    public PacketClass()
    {
        Name = GetType().Name;
    }
    public PacketClass(string name)
    {
        Name = name;
    }

    public string Name { get; internal set; }
    internal IDictionary<string, object?> Values => _values;

    public void SetObject(string name, object? value) => _values[name] = value;
    public short? GetShort(string name) => _values.TryGetValue(name, out var v) && v != null ? Convert.ToInt16(v) : null;
    public bool? GetBoolean(string name) => _values.TryGetValue(name, out var v) && v != null ? Convert.ToBoolean(v) : null;
}

public class SProtocolException : Exception
{
    public SProtocolException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>
/// IProtocolBaseとバイト列の相互変換
/// 形式: 'C' 'P' バージョン 名前 公開フィールド 名前付きの値
/// </summary>
public class Protocol
{
    private static readonly ConcurrentDictionary<string, Type> _classes = new();
    private static Type? _autoPacketClass;

    public short ProtocolVersion { get; set; }

    public static void AddProtocolClass(Type type) => _classes[type.Name] = type;
    public static void AddAllProtocolClasses(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes())
        {
            if (type.IsClass && !type.IsAbstract && typeof(IProtocolBase).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                AddProtocolClass(type);
            }
        }
    }
    public static void AddAllProtocolClasses(object obj) => AddAllProtocolClasses(obj.GetType().Assembly);
    public static void SetAutoPacketClass(Type type) => _autoPacketClass = type;

    public byte[] ProtocolToBytesNoCompress(IProtocolBase obj)
    {
        var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write((byte)'C');
        w.Write((byte)'P');
        w.Write(ProtocolVersion);
        w.Write(obj is PacketClass packet ? packet.Name : obj.GetType().Name);
        ValueCodec.WritePairs(w, ValueCodec.FieldValues(obj));
        ValueCodec.WritePairs(w, obj is PacketClass p ? p.Values.ToList() : []);
        w.Flush();
        return stream.ToArray();
    }

    public IProtocolBase BytesToProtocol(byte[] bytes) => BytesToProtocolNoCompress(bytes);

    public IProtocolBase BytesToProtocolNoCompress(byte[] bytes)
    {
        try
        {
            using var r = new BinaryReader(new MemoryStream(bytes));
            if (r.ReadByte() != 'C' || r.ReadByte() != 'P') throw new SProtocolException("Not a protocol packet.");
            short version = r.ReadInt16();
            if (version != ProtocolVersion) throw new SProtocolException("Protocol version " + version + " is not " + ProtocolVersion + ".");
            string name = r.ReadString();
            var fields = ValueCodec.ReadPairs(r);
            var values = ValueCodec.ReadPairs(r);
            if (r.BaseStream.Position != bytes.Length) throw new SProtocolException("Extra bytes after a protocol packet.");

            if (_classes.TryGetValue(name, out var type))
            {
                var obj = (IProtocolBase)Activator.CreateInstance(type)!;
                foreach (var (field, value) in fields)
                {
                    type.GetField(field)!.SetValue(obj, value);
                }
                if (obj is PacketClass packet)
                {
                    packet.Name = name;
                    foreach (var (key, value) in values) packet.SetObject(key, value);
                }
                return obj;
            }
            if (_autoPacketClass == null) throw new SProtocolException("Unknown protocol class '" + name + "'.");
            var auto = (PacketClass)Activator.CreateInstance(_autoPacketClass)!;
            auto.Name = name;
            foreach (var (key, value) in fields.Concat(values)) auto.SetObject(key, value);
            return auto;
        }
        catch (SProtocolException)
        {
            throw;
        }
        catch (Exception e)
        {
            throw new SProtocolException("Broken protocol packet.", e);
        }
    }
}
