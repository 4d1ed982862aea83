/*
 * Defines the system command numbers and the bit layout of the 4-byte packet header, whose low
 * byte packs a six-bit command number (room for 0 to 63) with the compress and crypto flags.
 */
using CsCPOH;

namespace TCPServerClient;

#region 定数の定義
public enum TCPSystemCommand
{
    Normal,         // 通常
    Ping,           // pingデータ
    PublicKey,      // 公開鍵
    EncryptedAesKey,// 暗号化AESキー
    Result,			// エラー報告
    StartFileTransfer,   // ファイル送受信情報
    UpdateFileTransferSize,
    ProgressFileTransfer,
    UploadProgressFileTransfer,
    CompleteFileTransfer,
    TransferResult,
}
#endregion

/// <summary>
/// ヘッダ8ビット情報
/// </summary>
public static class TCPHeaderBit
{
    public const int SystemCommandNo = 0b00111111;  // システムコマンドビット
    public const int Compress = 0b01000000;  // 圧縮指定ビット
    public const int Crypto = 0b10000000;  // 暗号化指定ビット
    /// <summary>
    /// When a packet is compressed, the upper 24 bits hold its uncompressed length, so a 1000-byte
    /// packet stores 1000 &lt;&lt; 8 here.
    /// </summary>
    public const uint CompressSize = 0xFFFFFF00;  // 圧縮によるデータ長差異情報
    public const int CompressSizeShift = 8;//CompressSize
    public const int HeaderSize = 4;         // 情報ヘッダ長さ
}
