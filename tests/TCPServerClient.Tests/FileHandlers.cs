/*
 * Two test doubles for the file-transfer callbacks. Each records every event it receives as a
 * string such as "start 0", "progress 1", "completed 2", "error 4" or "timeout" in a concurrent
 * queue, and the file-transfer tests then search these queues or compare them in order.
 * ServerFiles also keeps each packet attached to an upload, refuses target paths that contain
 * "refused", and answers each completed transfer with an APacket named "stored". ClientFiles keeps
 * the result packets it is given on completion. Both classes have a Progress delegate that a test
 * can swap in to block inside a progress callback.
 */
using System.Collections.Concurrent;
using CsCPOH;
using CsSCPOH;

namespace TCPServerClient.Tests;

/// <summary>Records the server's file transfer events; refuses paths that contain "refused".</summary>
class ServerFiles : IReceivedFilePacketServer
{
    public readonly ConcurrentQueue<string> Events = new();
    public readonly ConcurrentQueue<object> AttachedPackets = new();
    /// <summary>
    /// Called with the transfer id on each progress event; it does nothing by default, and
    /// UploadWaitingForTheServerStopsWhenTheConnectionCloses replaces it with a blocking wait.
    /// </summary>
    public Action<long> Progress = id => { };

    /// <summary>
    /// Returns null for any path containing "refused", and otherwise returns the requested path
    /// unchanged and passes the file data back as outFileData; the refused.txt upload in the tests
    /// expects error 7 on the client.
    /// </summary>
    public string OnStartFileTransfer(int operation, TCPServer server, long id, ClientConnection cc, string filePath, PSystemFileData data, out PSystemFileData outFileData)
    {
        Events.Enqueue("start " + operation);
        outFileData = data;
        return filePath.Contains("refused") ? null : filePath;
    }
    public void OnProgressFileTransfer(int operation, TCPServer server, long id, ClientConnection cc, string path, PSystemFileData data, double percentage)
    {
        Events.Enqueue("progress " + operation);
        Progress(id);
    }
    /// <summary>
    /// The operation number is stored as a short because the tests read it back with GetShort and
    /// expect 0 for each upload and 1 for a download.
    /// </summary>
    public ProtocolClass OnCompletedFileTransfer(int operation, TCPServer server, long id, ClientConnection cc, string path, PSystemFileData data)
    {
        Events.Enqueue("completed " + operation);
        var result = new APacket("stored");
        result.SetObject("operation", (short)operation);
        return result;
    }
    public void OnErrorFileTransfer(int operation, int errorNo, TCPServer server, long id, ClientConnection cc, string path, PSystemFileData data) =>
        Events.Enqueue("error " + errorNo);
    public void OnTimeoutReceivingFile(TCPServer server, long id, ClientConnection cc, string path, PSystemFileData data) =>
        Events.Enqueue("timeout");
    /// <summary>
    /// This overload and the SPacketClass one below both record the attached packet and keep the
    /// target path unchanged; the tests expect an APacket first and a Score second.
    /// </summary>
    public string OnReceivingFilePacket(long id, ClientConnection cc, APacket packet, string filePath, PSystemFileData data)
    {
        AttachedPackets.Enqueue(packet);
        return filePath;
    }
    public string OnReceivingFilePacket(long id, ClientConnection cc, SPacketClass packet, string filePath, PSystemFileData data)
    {
        AttachedPackets.Enqueue(packet);
        return filePath;
    }
}

/// <summary>Records the client's file transfer events.</summary>
class ClientFiles : IReceivedFilePacketClient
{
    public readonly ConcurrentQueue<string> Events = new();
    public readonly ConcurrentQueue<IProtocolBase> Results = new();
    public Action<long> Progress = id => { };

    public void OnStartFileTransfer(int operation, TCPClient client, long id, string filePath, PSystemFileData data) =>
        Events.Enqueue("start " + operation);
    public void OnProgressFileTransfer(int operation, TCPClient client, long id, string path, PSystemFileData data, double percentage)
    {
        Events.Enqueue("progress " + operation);
        Progress(id);
    }
    /// <summary>
    /// The result is enqueued before the "completed" event, so a test that has seen the event
    /// through Saw can count on the result already being in Results.
    /// </summary>
    public void OnCompletedFileTransfer(int operation, TCPClient client, long id, string path, PSystemFileData data, IProtocolBase resultPacket)
    {
        Results.Enqueue(resultPacket);
        Events.Enqueue("completed " + operation);
    }
    public void OnErrorFileTransfer(int operation, int errorNo, string message, TCPClient client, long id, string path, PSystemFileData data) =>
        Events.Enqueue("error " + errorNo);
    public void OnTimeoutReceivingFile(TCPClient client, long id, string path, PSystemFileData data) =>
        Events.Enqueue("timeout");

    /// <summary>
    /// Passes the time limit, 10 seconds by default, to Loopback.Until, with the condition that the
    /// event string has been recorded.
    /// </summary>
    public bool Saw(string e, double seconds = 10) => Loopback.Until(() => Events.Contains(e), seconds);
}
