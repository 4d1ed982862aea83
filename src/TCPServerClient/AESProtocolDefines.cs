/*
 * Defines one byte constant with all eight bits set (0xFF), shared as a packet marker value.
 */
namespace TCPServerClient;

#region 定数の定義

/// <summary>
/// <see cref="IProtocolBase"/>インターフェースを実装していない場合に付加するデータです。
/// </summary>
public static class AESProtocolDefines
{
    public const byte NonAESProtocolPacketBits = 0b11111111;   // プロトコル全クラスファイルにIProtocolインターフェースを実装していない場合に設定します。
}
#endregion
