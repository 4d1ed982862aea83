/*
 * xunit tests of AES file transfer between a client and a server. The constructor gives each test
 * its own temporary folder and maps the folder's "server" subfolder to the alias "files", and
 * Dispose removes the folder again. The tests upload with SendFile, download with ReceiveFile and
 * delete with DeleteFile, then check the files on disk and the events that ServerFiles and
 * ClientFiles recorded. In those events the operation number is 0 for an upload, 1 for a download
 * and 2 for a delete. Event counts build up over a test, so a later transfer waits for a total
 * such as "completed 0" reaching 2, not just for the event to appear.
 */
using Xunit;

namespace TCPServerClient.Tests;

public class FileTransferTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fttest").FullName;
    private readonly string _serverDir;
    private readonly AESFileTransferProtocolServer _server = new(Loopback.FreePort());
    private readonly AESFileTransferProtocolClient _client = new();
    private readonly ServerFiles _serverFiles = new();
    private readonly ClientFiles _clientFiles = new();

    /// <summary>
    /// The alias and both callback objects are set on the server and client before Login.Connect
    /// runs.
    /// </summary>
    public FileTransferTests()
    {
        _serverDir = Directory.CreateDirectory(Path.Combine(_dir, "server")).FullName;
        _server.AddDirAlias("files", _serverDir);
        _server.ReceivedFilePacket = _serverFiles;
        _client.ReceivedFilePacket = _clientFiles;
        Login.Connect(_server, _client);
    }

    /// <summary>
    /// Closes the client, ends the server, and then deletes the whole temporary folder, including
    /// whatever the server stored under it.
    /// </summary>
    public void Dispose()
    {
        _client.Close();
        _server.End();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Returns a path inside the test folder and writes the file only when content is given, so
    /// Local("missing.txt") names a file that does not exist.
    /// </summary>
    private string Local(string name, byte[] content = null)
    {
        string path = Path.Combine(_dir, name);
        if (content != null) File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public void UploadDownloadAndDelete()
    {
        byte[] content = [1, 2, 3, 4, 5];
        Assert.True(_client.SendFile(Local("up.txt", content), "@files/up.txt"));
        Assert.True(_clientFiles.Saw("completed 0"));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(_serverDir, "up.txt")));
        Assert.Contains("start 0", _clientFiles.Events);
        Assert.Contains("progress 0", _clientFiles.Events);
        // The server's events are compared as an exact ordered list, while the client's are only
        // checked for presence.
        Assert.Equal(["start 0", "progress 0", "completed 0"], _serverFiles.Events);

        // The download target already holds 10 bytes, so the later equality check with the 5-byte
        // content shows that the old content is replaced entirely.
        Assert.True(_client.ReceiveFile("@files/up.txt", Local("down.txt", new byte[10])));
        Assert.True(_clientFiles.Saw("completed 1"));
        Assert.Equal(content, File.ReadAllBytes(Local("down.txt")));
        Assert.Contains("progress 1", _clientFiles.Events);
        // The server's own "completed 1" is waited for separately rather than assumed from the
        // client's event.
        Assert.True(Loopback.Until(() => _serverFiles.Events.Contains("completed 1")));

        _client.DeleteFile("@files/up.txt");
        Assert.True(_clientFiles.Saw("start 2"));
        Assert.False(File.Exists(Path.Combine(_serverDir, "up.txt")));
    }

    [Fact]
    public void LargeFilesAndFoldersTravelCompressedInManyBulks()
    {
        // With 1000-byte bulks on both sides, a 20000-byte file has to travel in many pieces,
        // which is why more than one "progress 0" event is expected.
        _client.BulkBufferSize = 1000;
        _server.BulkBufferSize = 1000;
        var random = new Random(1);
        // A fixed seed of 1 makes the 20000 lowercase letters the same on every run.
        byte[] text = Enumerable.Range(0, 20000).Select(i => (byte)random.Next('a', 'z' + 1)).ToArray();
        Assert.True(_client.SendFile(Local("big.txt", text), "@files/big.txt"));
        Assert.True(_clientFiles.Saw("completed 0"));
        byte[] stored = File.ReadAllBytes(Path.Combine(_serverDir, "big.txt"));
        // The stored .txt starts with "ATTR" and is shorter than the source, so it is kept in that
        // form rather than as the raw text.
        Assert.Equal("ATTR"u8.ToArray(), stored[..4]);
        Assert.True(stored.Length < text.Length);
        Assert.True(_serverFiles.Events.Count(e => e == "progress 0") > 1);

        // 圧縮しない拡張子はそのまま保存される
        Assert.True(_client.SendFile(Local("big.jpg", text), "@files/big.jpg"));
        Assert.True(Loopback.Until(() => _clientFiles.Events.Count(e => e == "completed 0") == 2));
        Assert.Equal(text, File.ReadAllBytes(Path.Combine(_serverDir, "big.jpg")));

        string folder = Directory.CreateDirectory(Local("folder")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllBytes(Path.Combine(folder, "one.bin"), [1]);
        File.WriteAllBytes(Path.Combine(folder, "sub", "two.bin"), [2, 2]);
        // The folder arrives at the server as a single file, which File.Exists checks, and is
        // expected to come back from ReceiveFile as a folder with the same subfolder and contents.
        Assert.True(_client.SendFile(folder, "@files/folder"));
        Assert.True(Loopback.Until(() => _clientFiles.Events.Count(e => e == "completed 0") == 3));
        Assert.True(File.Exists(Path.Combine(_serverDir, "folder")));

        Assert.True(_client.ReceiveFile("@files/big.txt", Local("big-back.txt")));
        Assert.True(_client.ReceiveFile("@files/folder", Local("folder-back")));
        Assert.True(Loopback.Until(() => _clientFiles.Events.Count(e => e == "completed 1") == 2));
        Assert.Equal(text, File.ReadAllBytes(Local("big-back.txt")));
        Assert.Equal([1], File.ReadAllBytes(Path.Combine(Local("folder-back"), "one.bin")));
        Assert.Equal([2, 2], File.ReadAllBytes(Path.Combine(Local("folder-back"), "sub", "two.bin")));
    }

    [Fact]
    public void AttachedPacketsReachTheServerAndResultPacketsTheClient()
    {
        var note = new APacket("note");
        note.SetObject("tag", (short)7);
        // The APacket carries the short 7 under "tag", and the Score below carries player "bob";
        // the server should see them in this order.
        Assert.True(_client.SendFile(Local("a.txt", [1]), "@files/a.txt", note));
        Assert.True(_client.SendFile(Local("b.txt", [2]), "@files/b.txt", new Score { player = "bob", points = 3 }));
        Assert.True(Loopback.Until(() => _clientFiles.Results.Count == 2));
        var attached = _serverFiles.AttachedPackets.ToArray();
        Assert.Equal((short)7, Assert.IsType<APacket>(attached[0]).GetShort("tag"));
        Assert.Equal("bob", Assert.IsType<Score>(attached[1]).player);

        Assert.True(_client.ReceiveFile("@files/a.txt", Local("a-back.txt")));
        Assert.True(Loopback.Until(() => _clientFiles.Results.Count == 3));
        var results = _clientFiles.Results.Cast<APacket>().ToArray();
        Assert.All(results, r => Assert.Equal("stored", r.Name));
        // Both uploads return operation 0 and the download returns 1, matching
        // ServerFiles.OnCompletedFileTransfer, and every result is expected to be an APacket named
        // "stored".
        Assert.Equal([0, 0, 1], results.Select(r => (int)r.GetShort("operation")));
    }

    [Fact]
    public void AliasesDefaultAliasAndFullPaths()
    {
        // Mapping the default alias to the server folder lets "plain.txt", a path without an '@'
        // alias, land there.
        _server.AddDirAlias(TCPFileTransferDefines.DefaultAliasName, _serverDir);
        Assert.True(_client.SendFile(Local("plain.txt", [1]), "plain.txt"));
        Assert.True(_clientFiles.Saw("completed 0"));
        Assert.True(File.Exists(Path.Combine(_serverDir, "plain.txt")));
        string full = Path.Combine(_dir, "full.txt");
        // A full path is expected to fail with error 1 while CanAccessFullPath is off, and no file
        // may appear at that path.
        _client.SendFile(Local("plain.txt"), full);
        Assert.True(_clientFiles.Saw("error 1"));
        Assert.False(File.Exists(full));
        // 別名のフォルダの外は指せない
        _client.SendFile(Local("plain.txt"), "@files/../escaped.txt");
        Assert.True(_clientFiles.Saw("error 4"));
        Assert.False(File.Exists(Local("escaped.txt")));

        _server.CanAccessFullPath = true;
        Assert.True(_client.SendFile(Local("plain.txt"), full));
        // The earlier "completed 0" already satisfies a plain Saw, so this wait counts two
        // completions and also checks that the file now exists.
        Assert.True(Loopback.Until(() => File.Exists(full) && _clientFiles.Events.Count(e => e == "completed 0") == 2));
    }

    [Fact]
    public void ServerWithoutCallbackStillTransfers()
    {
        // The server has no file callback in this test, and the file is written straight into the
        // aliased folder for the client to download.
        _server.ReceivedFilePacket = null;
        File.WriteAllBytes(Path.Combine(_serverDir, "plain.txt"), [1, 2]);
        Assert.True(_client.ReceiveFile("@files/plain.txt", Local("plain-back.txt")));
        Assert.True(_clientFiles.Saw("completed 1"));
        Assert.Equal([1, 2], File.ReadAllBytes(Local("plain-back.txt")));
    }

    [Fact]
    public void UploadWaitingForTheServerStopsWhenTheConnectionCloses()
    {
        using var release = new ManualResetEventSlim();
        // The server's progress callback blocks for up to 10 seconds, keeping the upload waiting
        // on the server while the client closes.
        _serverFiles.Progress = id => release.Wait(10000);
        _client.SendFile(Local("stalled.txt", [1]), "@files/stalled.txt");
        Assert.True(Loopback.Until(() => _serverFiles.Events.Contains("progress 0")));
        _client.Close();
        Assert.True(_clientFiles.Saw("error 1"));
        // The event is set before the using disposes it, so a server callback still waiting is
        // released instead of waiting out its 10 seconds.
        release.Set();
    }

    [Fact]
    public void ErrorsReachTheClientWithTheirNumbers()
    {
        // A local file that does not exist makes SendFile return false, and no server error event
        // follows; the expected list below starts with error 4.
        Assert.False(_client.SendFile(Local("missing.txt"), "@files/missing.txt"));

        _client.SendFile(Local("x.txt", [1]), "@nowhere/x.txt");
        Assert.True(_clientFiles.Saw("error 4"));
        _client.ReceiveFile("@files/missing.txt", Local("missing-back.txt"));
        Assert.True(_clientFiles.Saw("error 3"));
        _client.SendFile(Local("x.txt"), "@files/refused.txt");
        Assert.True(_clientFiles.Saw("error 7"));
        _server.IsErrorFileExistsOnUpload = true;
        File.WriteAllBytes(Path.Combine(_serverDir, "exists.txt"), [0]);
        _client.SendFile(Local("x.txt"), "@files/exists.txt");
        Assert.True(_clientFiles.Saw("error 2"));
        _client.DeleteFile("@files/missing.txt");
        Assert.True(Loopback.Until(() => _clientFiles.Events.Count(e => e == "error 3") == 2));
        // The server's error events must match the client's errors in order: unknown alias 4,
        // missing file 3, refused path 7, existing file 2, then 3 again for the delete.
        Assert.Equal(["error 4", "error 3", "error 7", "error 2", "error 3"], _serverFiles.Events.Where(e => e.StartsWith("error")));

        // With the second argument true the expected text begins with "Error:", and an unknown
        // number such as 9 gives null.
        Assert.Equal("Error:A alias not found", FileTransferCommand.GetErrorMessage(FileTransferCommand.FtErrorAliasNotFound, true));
        Assert.Equal("Access denied", FileTransferCommand.GetErrorMessage(7, false));
        Assert.Null(FileTransferCommand.GetErrorMessage(9, true));
        Assert.True(FileTransferCommand.IsSuccess(FileTransferCommand.FtStartCommandSucceeded));
        Assert.False(FileTransferCommand.IsSuccess(FileTransferCommand.FtErrorFileNotFound));
        Assert.False(FileTransferCommand.IsSuccess(11));

        // 圧縮できないフォルダ（リンク先のないリンクを含む）
        string folder = Directory.CreateDirectory(Local("linked")).FullName;
        // The link target is never created, because Local without content writes nothing, so the
        // link inside the folder points nowhere and the upload is expected to end in error 1.
        File.CreateSymbolicLink(Path.Combine(folder, "gone.bin"), Local("gone.bin"));
        _client.SendFile(folder, "@files/linked");
        Assert.True(_clientFiles.Saw("error 1"));
    }
}
