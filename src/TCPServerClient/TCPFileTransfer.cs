using CsCPOH;
using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace TCPServerClient;

/// <summary>
/// TCPファイル転送の定数
/// </summary>
public static class TCPFileTransferDefines
{
    /// <summary>
    /// ReceiveThread rejects any packet of DefaultMaxReceiveBufferSize (1048576) bytes or more, so
    /// a file chunk plus its framing must stay below that size.
    /// </summary>
    public const int FileBulkSizeSubtractValueFromReceiveBufferSize = 1024;
    public const string DefaultAliasName = "*default*";
    public const int FileAttributeByteLength = 20;
    public const string FileAttributeSigniture = "ATTR";
    /// <summary>
    /// This is separate from BasicDefinitions.DefaultCompressSizeThreshold (512).
    /// </summary>
    public const long DefaultCompressFilesizeThreshold = 8192;
}

/// <summary>
/// ファイル転送の操作番号（サーバーのSOP_Receive / SOP_Send / SOP_Delete）
/// </summary>
public enum FTP_OPER
{
    /// <summary>
    /// These numbers reach IReceivedFilePacketClient as the int operation argument, so renumbering
    /// them changes what handlers see.
    /// </summary>
    UPLOAD = 0,
    DOWNLOAD = 1,
    DELETE = 2,
}

/// <summary>
/// ファイルを受信終了したときのイベントを受け取るインターフェース
/// </summary>
public interface IReceivedFilePacketClient
{
    /// <summary>
    /// ファイル送受信開始時に発生するイベント
    /// </summary>
    /// <param name="operation">操作区別番号</param>
    /// <param name="client">TCPClientオブジェクト</param>
    /// <param name="id">ファイル転送ID</param>
    /// <param name="filePath">受信したファイルパス</param>
    /// <param name="data">アプリケーション定義システムファイル情報</param>
     void OnStartFileTransfer(int operation, TCPClient client, long id, string filePath, PSystemFileData data);
    /// <summary>
    /// ファイル送受信中に発生するイベント
    /// </summary>
    /// <param name="operation">操作区別番号</param>
    /// <param name="client">TCPClientオブジェクト</param>
    /// <param name="id">ファイル転送ID</param>
    /// <param name="path">受信中のファイルパス</param>
    /// <param name="data">アプリケーション定義システムファイル情報</param>
    /// <param name="percentage">進捗％</param>
    void OnProgressFileTransfer(int operation, TCPClient client, long id, string path, PSystemFileData data, double percentage);
    /// <summary>
    /// ファイルを受信終了したときに発生するイベント
    /// </summary>
    /// <param name="operation">操作区別番号</param>
    /// <param name="client">TCPClientオブジェクト</param>
    /// <param name="id">ファイル転送ID</param>
    /// <param name="path">受信したファイルパス</param>
    /// <param name="data">アプリケーション定義システムファイル情報</param>
    /// <param name="resultPacket">結果報告用パケット</param>
    void OnCompletedFileTransfer(int operation, TCPClient client, long id, string path, PSystemFileData data, IProtocolBase resultPacket);
    /// <summary>
    /// ファイル受信に失敗したときのイベント
    /// </summary>
    /// <param name="operation">操作区別番号</param>
    /// <param name="errorNo">エラー番号</param>
    /// <param name="message">エラーメッセージ</param>
    /// <param name="client">TCPClientオブジェクト</param>
    /// <param name="id">ファイル転送ID</param>
    /// <param name="path">受信中だったファイルのパス</param>
    /// <param name="data">アプリケーション定義システムファイル情報</param>
    void OnErrorFileTransfer(int operation, int errorNo, string message, TCPClient client, long id, string path, PSystemFileData data);
    /// <summary>
    /// ファイル受信中にタイムアウトが発生したときのイベント
    /// </summary>
    /// <param name="client">TCPClientオブジェクト</param>
    /// <param name="id">ファイル転送ID</param>
    /// <param name="path">受信中だったファイルのパス</param>
    /// <param name="data">アプリケーション定義システムファイル情報</param>
    void OnTimeoutReceivingFile(TCPClient client, long id, string path, PSystemFileData data);
}
