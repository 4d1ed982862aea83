// Stand-in for the maker's library cssys (not served by any registry): SProc, SRandom, SExtension, StringUtil, FileUtil.
using System.Diagnostics;
using System.Text;

namespace cssys;

public static class SProc
{
    public static long GetMillis() => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
}

public class SRandom
{
    public long NextLong() => Random.Shared.NextInt64(long.MinValue, long.MaxValue);
}

public static class SExtension
{
    /// <summary>先頭lengthバイトが一致するかどうか</summary>
    public static bool HSEquals(byte[] a, byte[] b, int length) =>
        a.Length >= length && b.Length >= length && a.AsSpan(0, length).SequenceEqual(b.AsSpan(0, length));
}

public static class StringUtil
{
    public static byte[] GetSigniture4(string signiture) => Encoding.ASCII.GetBytes(signiture, 0, 4);

    public static bool CheckSigniture4(byte[] bytes, int offset, string signiture) =>
        bytes.Length >= offset + 4 && bytes.AsSpan(offset, 4).SequenceEqual(GetSigniture4(signiture));
}

public static class FileUtil
{
    /// <summary>ファイルまたはフォルダを削除する（存在しなければ何もしない）</summary>
    public static void Delete(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
    }
}
