// Stand-in for the maker's library cssys (not served by any registry): ByteBuffer.
using System.Buffers.Binary;
using System.Text;

namespace cssys;

/// <summary>
/// 伸長するリトルエンディアンのバイトバッファ
/// </summary>
public class ByteBuffer
{
    private byte[] _buffer;

    public ByteBuffer(int capacity)
    {
        _buffer = new byte[Math.Max(capacity, 1)];
    }
    public ByteBuffer(byte[] data) : this(data, 0)
    {
    }
    public ByteBuffer(byte[] data, int offset)
    {
        _buffer = data;
        Size = data.Length;
        Current = offset;
    }

    /// <summary>現在の読み書き位置</summary>
    public int Current { get; set; }
    /// <summary>保持しているバイト数</summary>
    public int Size { get; private set; }
    /// <summary>背後の配列</summary>
    public byte[] Buffer => _buffer;

    public byte[] ToArray() => _buffer.AsSpan(0, Size).ToArray();

    private Span<byte> Reserve(int position, int length)
    {
        if (position + length > _buffer.Length)
        {
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, position + length));
        }
        Size = Math.Max(Size, position + length);
        return _buffer.AsSpan(position, length);
    }
    private Span<byte> Put(int length)
    {
        var span = Reserve(Current, length);
        Current += length;
        return span;
    }
    private ReadOnlySpan<byte> Get(int length)
    {
        if (length < 0 || Current + length > Size)
        {
            throw new IndexOutOfRangeException("ByteBuffer underflow.");
        }
        var span = _buffer.AsSpan(Current, length);
        Current += length;
        return span;
    }

    public void PutByte(byte value) => Put(1)[0] = value;
    public byte GetByte() => Get(1)[0];
    public void PutBool(bool value) => PutByte((byte)(value ? 1 : 0));
    public bool GetBool() => GetByte() != 0;
    public void PutInt(int value) => BinaryPrimitives.WriteInt32LittleEndian(Put(4), value);
    public void PutInt(int value, int position) => BinaryPrimitives.WriteInt32LittleEndian(Reserve(position, 4), value);
    public int GetInt() => BinaryPrimitives.ReadInt32LittleEndian(Get(4));
    public void PutLong(long value) => BinaryPrimitives.WriteInt64LittleEndian(Put(8), value);
    public long GetLong() => BinaryPrimitives.ReadInt64LittleEndian(Get(8));
    public void PutFloat(float value, int position) => BinaryPrimitives.WriteSingleLittleEndian(Reserve(position, 4), value);
    public float GetFloat() => BinaryPrimitives.ReadSingleLittleEndian(Get(4));

    public void PutString(string value) => PutString(value, Encoding.UTF8);
    public void PutString(string value, Encoding encoding)
    {
        byte[] bytes = encoding.GetBytes(value);
        PutInt(bytes.Length);
        PutByteArray(bytes);
    }
    public string GetString() => GetString(Encoding.UTF8);
    public string GetString(Encoding encoding) => encoding.GetString(Get(GetInt()));

    public void PutByteArray(byte[] bytes) => PutByteArray(bytes, -1);
    public void PutByteArray(byte[] bytes, int length)
    {
        if (length < 0) length = bytes.Length;
        bytes.AsSpan(0, length).CopyTo(Put(length));
    }
    public byte[] GetByteArray(int length) => Get(length < 0 ? Size - Current : length).ToArray();
}
