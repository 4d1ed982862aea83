// Stand-in for the maker's library cssys (not served by any registry): SLZ4, handing on to K4os.Compression.LZ4.
using K4os.Compression.LZ4;

namespace cssys;

/// <summary>
/// LZ4ブロック圧縮
/// </summary>
public static class SLZ4
{
    public static byte[] Compress(byte[] data, int offset, int length)
    {
        var target = new byte[LZ4Codec.MaximumOutputSize(length)];
        int size = LZ4Codec.Encode(data, offset, length, target, 0, target.Length);
        if (size < 0) throw new InvalidOperationException("LZ4 compression failed.");
        return target.AsSpan(0, size).ToArray();
    }

    public static byte[] Decompress(byte[] data, int offset, int length, int originalLength)
    {
        var target = new byte[originalLength];
        if (LZ4Codec.Decode(data, offset, length, target, 0, originalLength) != originalLength)
        {
            throw new InvalidDataException("Corrupt LZ4 data.");
        }
        return target;
    }
}
