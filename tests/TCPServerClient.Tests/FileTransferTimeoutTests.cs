/*
 * Runs one stalled upload and one stalled download over loopback. Each side whose progress
 * callback is blocked must record a "timeout" event, but not before 15 seconds have passed. Both
 * blocked callbacks wait on the same release event, which the finally block sets before closing so
 * the stuck handlers can return.
 */
using Xunit;

namespace TCPServerClient.Tests;

// 20秒以上かかるので他のクラスと並行して走らせる
public class FileTransferTimeoutTests
{
    [Fact]
    public void TransfersWithoutProgressFor20SecondsAreDropped()
    {
        string dir = Directory.CreateTempSubdirectory("fttimeout").FullName;
        File.WriteAllBytes(Path.Combine(dir, "download.txt"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(dir, "upload.txt"), [4, 5, 6]);
        // Both Progress callbacks wait on this for up to 40 seconds. That is as long as the 15 +
        // 25 seconds the assertions span, so neither transfer moves again before the timeout is
        // expected.
        using var release = new ManualResetEventSlim();
        // アップロード: サーバーが最初のバルクの処理で止まる / ダウンロード: クライアントが止まる
        var uploadServer = new AESFileTransferProtocolServer(Loopback.FreePort());
        var uploadServerFiles = new ServerFiles { Progress = id => release.Wait(40000) };
        var uploadClient = new AESFileTransferProtocolClient();
        var downloadServer = new AESFileTransferProtocolServer(Loopback.FreePort());
        var downloadClientFiles = new ClientFiles { Progress = id => release.Wait(40000) };
        var downloadClient = new AESFileTransferProtocolClient();
        uploadServer.ReceivedFilePacket = uploadServerFiles;
        uploadClient.ReceivedFilePacket = new ClientFiles();
        downloadServer.ReceivedFilePacket = new ServerFiles();
        downloadClient.ReceivedFilePacket = downloadClientFiles;
        uploadServer.AddDirAlias("files", Path.Combine(dir, "stored"));
        downloadServer.AddDirAlias("files", dir);
        // The upload alias points at this subdirectory, so it has to exist before the upload
        // starts.
        Directory.CreateDirectory(Path.Combine(dir, "stored"));
        try
        {
            Login.Connect(uploadServer, uploadClient);
            Login.Connect(downloadServer, downloadClient);
            uploadClient.SendFile(Path.Combine(dir, "upload.txt"), "@files/upload.txt");
            downloadClient.ReceiveFile("@files/download.txt", Path.Combine(dir, "downloaded.txt"));
            Thread.Sleep(15000);
            Assert.DoesNotContain("timeout", uploadServerFiles.Events);
            Assert.DoesNotContain("timeout", downloadClientFiles.Events);
            // The 15 seconds already slept plus up to 25 more give a 40-second window for both
            // stalled sides to report their timeout.
            Assert.True(Loopback.Until(() => uploadServerFiles.Events.Contains("timeout") && downloadClientFiles.Events.Contains("timeout"), 25));
        }
        finally
        {
            release.Set();
            uploadClient.Close();
            downloadClient.Close();
            uploadServer.End();
            downloadServer.End();
            Directory.Delete(dir, true);
        }
    }
}
