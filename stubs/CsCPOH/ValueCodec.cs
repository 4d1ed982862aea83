// Part of the stand-ins for the maker's libraries CsCPOH and CsSCPOH (not served by any registry):
// the typed values that both serializers write.
using System.Reflection;

namespace CsCPOH;

internal static class ValueCodec
{
    private const byte ByteArrayCode = 100;

    /// <summary>公開フィールドの名前と値</summary>
    public static List<KeyValuePair<string, object?>> FieldValues(object obj) =>
        obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => KeyValuePair.Create(f.Name, f.GetValue(obj))).ToList();

    /// <summary>個数と、名前と値の組を書く</summary>
    public static void WritePairs(BinaryWriter w, List<KeyValuePair<string, object?>> pairs)
    {
        w.Write(pairs.Count);
        foreach (var (key, value) in pairs)
        {
            w.Write(key);
            Write(w, value);
        }
    }

    public static List<KeyValuePair<string, object?>> ReadPairs(BinaryReader r)
    {
        int count = r.ReadInt32();
        var pairs = new List<KeyValuePair<string, object?>>();
        for (int i = 0; i < count; i++)
        {
            pairs.Add(KeyValuePair.Create(r.ReadString(), Read(r)));
        }
        return pairs;
    }

    /// <summary>値の型と値を書く（プリミティブ型、string、byte[]のみ）</summary>
    public static void Write(BinaryWriter w, object? value)
    {
        if (value is byte[] bytes)
        {
            w.Write(ByteArrayCode);
            w.Write(bytes.Length);
            w.Write(bytes);
            return;
        }
        var code = Convert.GetTypeCode(value);
        w.Write((byte)code);
        switch (code)
        {
            case TypeCode.Empty: break;
            case TypeCode.Boolean: w.Write((bool)value!); break;
            case TypeCode.Char: w.Write((char)value!); break;
            case TypeCode.SByte: w.Write((sbyte)value!); break;
            case TypeCode.Byte: w.Write((byte)value!); break;
            case TypeCode.Int16: w.Write((short)value!); break;
            case TypeCode.UInt16: w.Write((ushort)value!); break;
            case TypeCode.Int32: w.Write((int)value!); break;
            case TypeCode.UInt32: w.Write((uint)value!); break;
            case TypeCode.Int64: w.Write((long)value!); break;
            case TypeCode.UInt64: w.Write((ulong)value!); break;
            case TypeCode.Single: w.Write((float)value!); break;
            case TypeCode.Double: w.Write((double)value!); break;
            case TypeCode.String: w.Write((string)value!); break;
            default: throw new SProtocolException("Unsupported value type '" + value!.GetType() + "'.");
        }
    }

    public static object? Read(BinaryReader r)
    {
        byte code = r.ReadByte();
        if (code == ByteArrayCode) return r.ReadBytes(r.ReadInt32());
        return (TypeCode)code switch
        {
            TypeCode.Empty => null,
            TypeCode.Boolean => r.ReadBoolean(),
            TypeCode.Char => r.ReadChar(),
            TypeCode.SByte => r.ReadSByte(),
            TypeCode.Byte => r.ReadByte(),
            TypeCode.Int16 => r.ReadInt16(),
            TypeCode.UInt16 => r.ReadUInt16(),
            TypeCode.Int32 => r.ReadInt32(),
            TypeCode.UInt32 => r.ReadUInt32(),
            TypeCode.Int64 => r.ReadInt64(),
            TypeCode.UInt64 => r.ReadUInt64(),
            TypeCode.Single => r.ReadSingle(),
            TypeCode.Double => r.ReadDouble(),
            TypeCode.String => r.ReadString(),
            _ => throw new SProtocolException("Unknown value type code " + code + "."),
        };
    }
}
