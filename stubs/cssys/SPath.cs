// Stand-in for the maker's library cssys (not served by any registry): SPath.
namespace cssys;

/// <summary>
/// ファイルまたはフォルダのパス
/// </summary>
public class SPath
{
    private readonly string _path;

    public SPath(string path)
    {
        _path = path;
    }

    public static SPath FromTempBase(string relative) => new(System.IO.Path.Combine(System.IO.Path.GetTempPath(), relative));

    public bool IsExists => File.Exists(_path) || IsDirectory;
    public bool IsDirectory => System.IO.Directory.Exists(_path);
    public long Size => IsDirectory
        ? new DirectoryInfo(_path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
        : new FileInfo(_path).Length;
    public string Name => System.IO.Path.GetFileName(_path.TrimEnd('/', '\\'));
    public string Extension => System.IO.Path.GetExtension(Name).TrimStart('.');
    public string Directory => System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path.TrimEnd('/', '\\')))!;
    public string SlashedFullPath => System.IO.Path.GetFullPath(_path).Replace('\\', '/');

    public static explicit operator string(SPath path) => path._path;
}
