// Stand-in for the maker's library cssys (not served by any registry): SZip, handing on to System.IO.Compression.
using System.IO.Compression;

namespace cssys;

/// <summary>
/// ファイルまたはフォルダのzip圧縮・解凍
/// </summary>
public class SZip
{
    private readonly string _source;
    private readonly string _destination;
    private readonly bool _isFile;
    private readonly bool _compress;

    public SZip(string source, string destination, bool isFile = true, bool compress = true)
    {
        _source = source;
        _destination = destination;
        _isFile = isFile;
        _compress = compress;
    }

    public bool Do()
    {
        try
        {
            FileUtil.Delete(_destination);
            if (_compress)
            {
                if (Directory.Exists(_source))
                {
                    ZipFile.CreateFromDirectory(_source, _destination);
                }
                else
                {
                    using var archive = ZipFile.Open(_destination, ZipArchiveMode.Create);
                    archive.CreateEntryFromFile(_source, Path.GetFileName(_source));
                }
            }
            else if (_isFile)
            {
                using var archive = ZipFile.OpenRead(_source);
                archive.Entries.Single().ExtractToFile(_destination);
            }
            else
            {
                ZipFile.ExtractToDirectory(_source, _destination);
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
