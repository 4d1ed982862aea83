/*
 * Runs a polling TCP server that accepts clients and frames each packet on the wire as a 4-byte
 * length followed by the body, LZ4-compressing bodies whose header asks for it. The listening task
 * registers every accepted ClientConnection in two dictionaries, one keyed by its send and receive
 * STasks and one by remote endpoint. It then starts a send loop, a receive loop and a 2-second
 * liveness timer for that client. The send loop drains WritePackets through OnPacketEncode. The
 * receive loop decodes each packet, routes system commands to OnSystemCommand and normal packets
 * to OnReceivedPacket or ReadPackets. Whichever per-client loop first removes the endpoint entry
 * raises the close event and closes the socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using cssys;

/**
 * TCPサーバ・クライアント
 * データサイズ(uint:4byte)+データ(byte列)の形でデータ授受を行うクラスです。
 * 送受信バッファに格納したデータは、送受信スレッドで通信されます。
 * 従来のResetEventによるスレッド停止は、ブロックが発生するためSTask.Sleep()によるポーリングに変更しています。
 * 
 * ■送受信設定
 * Send(int, byte[], int, bool, bool)を呼び出すと送信バッファにデータが格納されます。
 * Recive(int, bool)を呼び出すと受信バッファからデータを取り出せます。
 * 
 * ■クライアント接続監視
 * クライアント接続すると確認のためにping-pong通信をします。
 * TCPサーバでは接続されているクライアントごとに、最終ping送信時刻から一定期間ごとにpingを送信します。TCPクライアントはpingを受け取ったらすぐにpongを返します。
 * pongを受け取ったらそのTCPサーバで保持している最終ping送信時刻を更新します。
 * もし最終通信時刻から40秒以上経過していたら接続が切れたと判断して切断します。
 */

namespace TCPServerClient;

/// <summary>
/// TCP通信の定数クラス
/// </summary>
public static class BasicDefinitions
{
    /// <summary>
    /// プロトコルバージョン
    /// </summary>
    public const int PROTOCOL_VERSION = 3;
    /// <summary>
    /// 接続監視タイマー（秒単位）
    /// </summary>
    public const double CloseCheckTimerInterval = 2;
    /// <summary>
    /// タイムアウト時間（秒単位）
    /// </summary>
    public const double PingTimeOut = 40;
    /// <summary>
    /// 最大受信バッファサイズ（バイト単位）
    /// </summary>
    public const int DefaultMaxReceiveBufferSize = 1048576;          // 受信最大バッファ

    /// <summary>
    /// 受信ヘッダサイズ（バイト単位）
    /// </summary>
    public const int PacketSizeBytes = sizeof(uint);           // データサイズ情報長さ
    /// <summary>
    /// 最大クライアント接続数
    /// </summary>
    public const int DefaultMaxClientConnectionCount = 10;
    /// <summary>
    /// 圧縮閾値（バイト単位）
    /// </summary>
    public const int DefaultCompressSizeThreshold = 512;
}

/// <summary>
/// サーバスレッド
/// </summary>
public class TCPServer
{
    /// <summary>
    /// デフォルトポート番号
    /// </summary>
    public const int DefaultPort = 50000;
    /// <summary>
    /// TCPサーバ用Ssocketオブジェクト
    /// </summary>
    protected volatile TcpListener? _serverSocket;
    /// <summary>
    /// マスタースレッドオブジェクト
    /// </summary>
    protected STask? _listeningTask;

    /// <summary>
    /// 新しいクライアント接続時に発生するイベント
    /// </summary>
    public Action<TCPServer, ClientConnection>? NewClientConnection;
    /// <summary>
    /// クライアント接続が切れたときに発生するイベント
    /// </summary>
    public Action<TCPServer, ClientConnection>? ClosedClientConnection;
    /// <summary>
    /// クライアント接続でタイムアウトが発生したときに発生するイベント
    /// </summary>
    public Action<TCPServer, ClientConnection>? TimeoutClientConnection;
    /// <summary>
    /// 生のパケットを受信した時に発生するイベント
    /// </summary>
    public Func<TCPServer, ClientConnection, byte[], bool>? ReceivedRawPacket;
    /// <summary>
    /// 無効なパケットを受信した時に発生するイベント
    /// </summary>
    public Func<TCPServer, ClientConnection, int, byte[], bool>? ReceivedInvalidPacket;

    /// <summary>
    /// ネットワーク上でエラーが発生した時に発生するイベント
    /// </summary>
    public Action<TCPServer, ClientConnection?, Exception>? NetworkError;
    /// <summary>
    /// クライアント接続一覧
    /// </summary>
    protected volatile ConcurrentDictionary<STask, ClientConnection?> _clientConnection = [];
    /// <summary>
    /// クライアント接続一覧
    /// </summary>
    protected volatile ConcurrentDictionary<IPEndPoint, ClientConnection?> _clientConnectionIP = [];

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="port">ポート番号</param>
    public TCPServer(int port = DefaultPort)
    {
        // Both limits are read when each client is accepted, so changes made later affect only
        // later connections.
        this.Port = port;
        this.MaxClientConnectionCount = BasicDefinitions.DefaultMaxClientConnectionCount;
        this.CompressSizeThreshold = BasicDefinitions.DefaultCompressSizeThreshold;
    }
    /// <summary>
    /// 使用するポート番号
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// 最大クライアント接続数
    /// </summary>
    public int MaxClientConnectionCount { get; set; }

    /// <summary>
    /// 待ちうけを行っているかどうか
    /// </summary>
    public bool IsListening => _listeningTask != null;
    /// <summary>
    /// デフォルトの認証状態
    /// </summary>
    protected virtual bool DefaultAuthenticated => true;

    /// <summary>
    /// 圧縮を行う最小データサイズ
    /// </summary>
    public int CompressSizeThreshold { get; set; }

    /// <summary>
    /// マスター待受スレッドの開始
    /// </summary>
    public virtual void Start()
    {
        // A second Start while the listening task exists throws. The field is cleared only when
        // the listening loop exits, so Start can run again after a completed stop.
        if (_listeningTask == null)
        {
            _serverSocket = new TcpListener(IPAddress.Any, Port);
            // The listener is started before the task runs, because the loop calls Pending on it
            // at once.
            _serverSocket.Start();
            _listeningTask = STask.TaskStart(ListeningThread);
        }
        else
        {
            throw new Exception("サーバースレッド既に開始されています。");
        }
    }
    /// <summary>
    /// 待受停止
    /// </summary>
    public void End()
    {
        // Cancels the listener task and closes every connection before stopping the listener. It
        // expects Start to have created the listener.
        CloseAll();
        _serverSocket!.Stop();
    }

    /// <summary>
    /// 接続を切断
    /// </summary>
    public virtual void CloseAll()
    {
        if (_listeningTask != null)
        {
            // Cancellation is observed at the next Polling call in ListeningThread, which then
            // stops the listener and clears the task field.
            _listeningTask.Cancel();
        }
        // Iterates a snapshot, since the per-client threads may remove entries while connections
        // are closing.
        foreach (var item in _clientConnectionIP.ToArray())
        {
            item.Value!.Close();
        }
    }
    /// <summary>
    /// 指定したIPEndPointのClientConnectionを取得する
    /// </summary>
    /// <param name="ip">IPEndPointオブジェクト</param>
    /// <returns>見つからなかったらnullを返す</returns>
    public ClientConnection? GetClientConnection(IPEndPoint ip)
    {
        if (_clientConnectionIP.ContainsKey(ip))
        {
            return _clientConnectionIP.GetValueOrDefault(ip);      // 確認の後に切断されていてもnullを返す
        }
        else
        {
            return null;
        }
    }
    /// <summary>
    /// 列挙オブジェクトを返す
    /// </summary>
    /// <returns>列挙オブジェクト</returns>
    public IEnumerable<ClientConnection> EnumClientConnection()
    {
        // Enumerates the live dictionary lazily, so connections added or removed during iteration
        // may or may not appear. ConcurrentDictionary allows this without throwing.
        foreach (var item in _clientConnectionIP)
        {
            yield return item.Value!;
        }
    }
    // 圧縮または暗号化のときのエンコードします。
    // 圧縮に失敗した場合はヘッダのCompressビットをクリアpktを返します。
    // Compressビットがセットされていない場合もpktを返します。
    /// <summary>
    /// 圧縮や暗号化のときのエンコードを処理する仮想メソッド
    /// </summary>
    /// <param name="cc">クライアント接続オブジェクト</param>
    /// <param name="pkt">パケットデータ</param>
    /// <returns>エンコード後のパケットデータ</returns>
    protected virtual byte[] OnPacketEncode(ClientConnection cc, byte[] pkt)
    {
        // The packet is expected to start with the 4-byte header whose first byte holds the flags.
        // Only the Compress flag is acted on here; the crypto bit is not examined.
        if ((pkt[0] & TCPHeaderBit.Compress) == 0)      // 圧縮指定ビットがなければ何もしない
        {
            return pkt;
        }
        byte[] outdata;
        try
        {
            // The whole packet is compressed, header included, so decoding restores the original
            // header byte as well.
            outdata = SLZ4.Compress(pkt, 0, pkt.Length);
            if (outdata.Length > pkt.Length)             // 逆に大きくなっていないかチェック
            {
                // The flag is cleared in the caller's own array, so the receiver treats the body
                // as uncompressed and the packet is sent as it is.
                pkt[0] &= 0xFF ^ TCPHeaderBit.Compress;              // Compressビットクリア
                return pkt;
            }
        }
        catch (Exception)
        {
            pkt[0] &= 0xFF ^ TCPHeaderBit.Compress;              // Compressビットクリア
            return pkt;
        }

        // The new header keeps the original flag byte in its low 8 bits and the uncompressed
        // length in the upper 24. For example, a 1000-byte packet with header byte 0x40 gives
        // 0x0003E840, so the uncompressed length must stay below 2^24.
        int headerAndSize = pkt[0] | (pkt.Length << 8);          // ヘッダ+元のデータ長を合成する
        var pkt2 = new byte[outdata.Length + TCPHeaderBit.HeaderSize];
        // BitConverter writes in the machine's byte order. On little-endian hosts this puts the
        // flag byte at pkt2[0], where the receiver checks it.
        Buffer.BlockCopy(BitConverter.GetBytes(headerAndSize), 0, pkt2, 0, TCPHeaderBit.HeaderSize);   // 合成したデータをコピー
        Buffer.BlockCopy(outdata, 0, pkt2, TCPHeaderBit.HeaderSize, outdata.Length);   // 圧縮したデータをコピー
        return pkt2;
    }

    /// <summary>
    /// パケットのデコード処理を行う仮想メソッド
    /// </summary>
    /// <param name="cc">クライアント接続オブジェクト</param>
    /// <param name="pkt">パケットデータ</param>
    /// <returns>デコードされたパケットデータ、失敗時はnull</returns>
    protected virtual byte[]? OnPacketDecode(ClientConnection cc, byte[] pkt)
    {
        if ((pkt[0] & TCPHeaderBit.Compress) == 0)      // 圧縮指定ビットがなければ何もしない
        {
            return pkt;
        }
        // Reverses the encode layout: 0x0003E840 masked with 0xFFFFFF00 and shifted right by 8
        // gives 1000, the size the LZ4 output must have.
        int originalSize = (int)((BitConverter.ToInt32(pkt, 0) & TCPHeaderBit.CompressSize) >> TCPHeaderBit.CompressSizeShift);       // アンセットするヘッダを取り出す
        try
        {
            return SLZ4.Decompress(pkt, TCPHeaderBit.HeaderSize, pkt.Length - TCPHeaderBit.HeaderSize, originalSize);
        }
        catch (Exception)
        {
            // Any decompression failure yields null, which ReceiveThread counts as an invalid
            // packet.
            return null;
        }
    }
    /// <summary>
    /// システムコマンドの処理を行う仮想メソッド
    /// </summary>
    /// <param name="cc">クライアント接続オブジェクト</param>
    /// <param name="command">システムコマンド</param>
    /// <param name="pkt">パケットデータ</param>
    protected virtual void OnSystemCommand(ClientConnection cc, byte command, byte[] pkt)
    {
        // Each Ping arriving from the client restarts the stopwatch that RemoteCloseCheckTimer
        // compares with the 40-second timeout. Other commands are ignored unless an override
        // handles them.
        if (command == (byte)TCPSystemCommand.Ping)
        {
            cc.StopWatch.Restart();
        }
    }

    /// <summary>
    /// パケット受信時の処理を行う仮想メソッド
    /// </summary>
    /// <param name="cc">クライアント接続オブジェクト</param>
    /// <param name="pkt">受信したパケットデータ</param>
    /// <returns>処理済みの場合はtrue、継続処理が必要な場合はfalse</returns>
    protected virtual bool OnReceivedPacket(ClientConnection cc, byte[] pkt)
    {
        // A handler returning true marks the packet as consumed, so ReceiveThread does not queue
        // it into ReadPackets. With no handler, every normal packet is queued.
        if (ReceivedRawPacket != null)
            return ReceivedRawPacket(this, cc, pkt);
        return false;
    }

    /// <summary>
    /// 無効なパケット受信時のイベント呼び出しの内部メソッド
    /// </summary>
    /// <param name="cc">クライアント接続オブジェクト</param>
    /// <param name="invalidPacketBytes">無効なパケットデータ</param>
    public void CallReceivedInvalidPacketEvent(ClientConnection cc, byte[] invalidPacketBytes)
    {
        // The count is incremented first, so the handler sees 1 for the first invalid packet. A
        // true result closes the connection; with no handler, packets are only counted.
        cc.ReceivedInvalidPacketCount++;
        if (ReceivedInvalidPacket != null)
        {
            if (ReceivedInvalidPacket(this, cc, cc.ReceivedInvalidPacketCount, invalidPacketBytes))
            {
                cc.Close();
            }
        }
    }


    /// <summary>
    /// 新規接続を監視するスレッド
    /// </summary>
    protected void ListeningThread(STask task)
    {
        try
        {
            // Pending is checked instead of blocking in AcceptTcpClient, so the loop reaches
            // Polling about every 10 ms and can be cancelled.
            while (true)
            {
                task.Polling();       // キャンセルされてたらthrowする
                if (_serverSocket!.Pending())
                {
                    // The endpoint dictionary counts the live clients. At the limit, the pending
                    // client is accepted and closed at once, so it is disconnected rather than
                    // left waiting in the backlog.
                    if (_clientConnectionIP.Count >= MaxClientConnectionCount)   // 同時接続数を超えていたら接続を切る
                    {
                        _serverSocket.AcceptTcpClient().Close();
                        continue;
                    }
                    var cs = new ClientConnection();
                    cs.ClientSocket = _serverSocket.AcceptTcpClient();  // クライアント接続のリクエストを取得（ブロック）
                    // Only an AESProtocolServer copies its protocol version into both protocol
                    // objects of the connection.
                    if (this is AESProtocolServer sv)
                    {
                        cs.ReadProtocol.ProtocolVersion = sv.ProtocolVersion;     // プロトコルバージョンを設定
                        cs.WriteProtocol.ProtocolVersion = sv.ProtocolVersion;     // プロトコルバージョンを設定
                    }

                    cs.IP = (IPEndPoint)cs.ClientSocket.Client.RemoteEndPoint!;
                    cs.CompressSizeThreshold = CompressSizeThreshold;
                    // The threads start before the connection is registered below. Each one spins
                    // in its opening loop until the STask it was given appears in
                    // _clientConnection.
                    cs.SendTask = STask.TaskStart(SendThread);
                    cs.ReceiveTask = STask.TaskStart(ReceiveThread);
                    // The timer first fires 2 seconds after accept and every 2 seconds after that,
                    // with this connection as its state.
                    cs.RemoteCloseCheckTimer = new System.Threading.Timer(RemoteCloseCheckTimer, cs, TimeSpan.FromSeconds(BasicDefinitions.CloseCheckTimerInterval), TimeSpan.FromSeconds(BasicDefinitions.CloseCheckTimerInterval));
                    cs.IsAuthenticated = DefaultAuthenticated;
                    // Both tasks map to the same connection, so each thread can look it up by the
                    // STask it receives.
                    _clientConnection[cs.SendTask] = cs;
                    _clientConnection[cs.ReceiveTask] = cs;
                    // The endpoint entry makes the connection count toward
                    // MaxClientConnectionCount and makes it visible to GetClientConnection.
                    _clientConnectionIP[cs.IP] = cs;

                    if (NewClientConnection != null)
                    {
                        NewClientConnection(this, cs);
                    }
                }
                STask.Sleep(10);   // 10msスリープ
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the loop here: the listener is stopped and the task field is
            // cleared, so Start may run again.
            _serverSocket!.Stop();
            _listeningTask = null;
        }
        catch (SocketException ex)
        {
            // A listener failure drops every client and reports the error with no connection
            // attached.
            _listeningTask = null;
            CloseAll();
            if (NetworkError != null)
            {
                NetworkError(this, null!, ex);
            }
        }
    }

    /// <summary>
    /// リモート側の切断を確認するタイマーコールバック
    /// </summary>
    /// <param name="state">ClientConnectionオブジェクト</param>
    private void RemoteCloseCheckTimer(object? state)
    {
        var cs = (ClientConnection)state!;
        var distConnected = true;
        // Poll returning true for reading means data is waiting, the peer closed, or the
        // connection failed. A Peek that returns 0 bytes tells an orderly close apart from pending
        // data without consuming anything.
        if (cs.ClientSocket.Client != null && cs.ClientSocket.Client.Poll(0, SelectMode.SelectRead))
        {
            if (!cs.ClientSocket.Client.Connected)
            {
                distConnected = false;
            }
            else
            {
                var buff = new byte[1];
                try
                {
                    if (cs.ClientSocket.Client.Receive(buff, SocketFlags.Peek) == 0)
                    {
                        distConnected = false;
                    }                    
                }
                catch
                {
                    distConnected = false;
                }
            }
        }
        if (!distConnected)
        {
            cs.Close();
            return;
        }
        // A Ping goes out on every tick, and the client's Ping reply restarts StopWatch in
        // OnSystemCommand. So roughly 20 unanswered ticks (40 s divided by 2 s) raise the timeout
        // event and then close the connection.
        cs.SystemWrite((byte)TCPSystemCommand.Ping, new byte[1], 1, false);
        if (cs.StopWatch.Elapsed.TotalSeconds > BasicDefinitions.PingTimeOut)
        {
            if (TimeoutClientConnection != null)
            {
                TimeoutClientConnection(this, cs);
            }
            cs.Close();
        }
    }

    /// <summary>
    /// クライアント接続の送信待ち行列を監視し、送信バッファに格納されたデータを送信するスレッド
    /// </summary>
    /// <param name="task">STaskオブジェクト</param>
    protected void SendThread(STask task)
    {
        ClientConnection? cs = null;
        // Waits for ListeningThread to register this task. The 1 ms sleep runs once more even
        // after the lookup succeeds.
        while (cs == null)
        {
            if (_clientConnection.ContainsKey(task))
            {
                cs = _clientConnection[task];
            }
            STask.Sleep(1);
        }
        try
        {
            var networkStream = cs!.ClientSocket.GetStream();      // ブロック
            while (true)
            {
                Thread.Sleep(1);
                task.Polling();       // キャンセルされてたらthrowする
                // Drains the whole queue before the next cancellation check, so queued packets go
                // out back to back.
                while (cs.WritePackets.HasPackets)
                {
                    var wb = cs.WritePackets.GetPacket(false)!;    // 待機なしでパケットデータ取り出し
                    wb = OnPacketEncode(cs, wb);              // 必要に応じて変換処理を行う
                    // Frames the packet as a 4-byte length, which does not count itself, followed
                    // by the encoded bytes. A 1000-byte packet goes out as 1004 bytes on the wire.
                    var sendSize = BitConverter.GetBytes(wb.Length);
                    networkStream.Write(sendSize, 0, BasicDefinitions.PacketSizeBytes);         // ヘッダを送信
                    networkStream.Write(wb, 0, wb.Length);   // 送信要求があったキューを送信（ブロック）
                    networkStream.Flush();                   // すぐに送信
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Each thread removes its own task key, but only the thread whose TryRemove on the
            // endpoint succeeds raises the event and closes the socket. This way the pair reports
            // a close only once.
            _clientConnection.TryRemove(cs.SendTask, out _);   // 送信タスクをremove
            if (_clientConnectionIP.TryRemove(cs.IP!, out _))   // 先に取り除いたスレッドだけが閉じる
            {
                if (ClosedClientConnection != null)
                {
                    ClosedClientConnection(this, cs);
                }
                cs.ClientSocket.Close();
            }
        }
        catch (SocketException se)
        {
            // A socket failure on send is reported through NetworkError instead of
            // ClosedClientConnection.
            _clientConnection.TryRemove(cs.SendTask, out _);   // 送信タスクをremove
            if (_clientConnectionIP.TryRemove(cs.IP!, out _))
            {
                cs.ClientSocket.Close();
                if (NetworkError != null)
                {
                    NetworkError(this, cs, se);
                }
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            // Stream and disposal errors, such as those after the other thread has closed the
            // socket, are treated as an ordinary close.
            _clientConnection.TryRemove(cs.SendTask, out _);   // 送信タスクをremove
            if (_clientConnectionIP.TryRemove(cs.IP!, out _))
            {
                if (ClosedClientConnection != null)
                {
                    ClosedClientConnection(this, cs);
                }
                cs.ClientSocket.Close();
            }
        }
    }

    /// <summary>
    /// クライアント接続からの受信を監視し、受信バッファにデータを格納するスレッド
    /// </summary>
    /// <param name="task">STaskオブジェクト</param>
    protected void ReceiveThread(STask task)
    {
        ClientConnection? cs = null;
        while (cs == null)
        {
            if (_clientConnection.ContainsKey(task))
            {
                cs = _clientConnection[task];
            }
            STask.Sleep(1);
        }
        try {
			var ds = 0;
			var bytes = new byte[BasicDefinitions.PacketSizeBytes];
			var networkStream = cs!.ClientSocket.GetStream();
			while (true)
			{
				Thread.Sleep(1);
				task.Polling();	// キャンセルされてたらthrowする
				if (networkStream.DataAvailable)         // 受信データがあるとき
				{
					// A single Read may return fewer than 4 length bytes when they arrive split.
					// ReadExactly then fills in the rest, so the length check below always passes.
					var n = networkStream.Read(bytes, 0, BasicDefinitions.PacketSizeBytes);   // まずはデータ長情報を取得（ブロック）
					if (n < BasicDefinitions.PacketSizeBytes)                                 // 分かれて届いたときは残りを待つ
					{
						networkStream.ReadExactly(bytes, n, BasicDefinitions.PacketSizeBytes - n);
						n = BasicDefinitions.PacketSizeBytes;
					}
					// ds is the write offset into the body buffer and restarts at zero for each
					// packet.
					ds = 0;
					if (n >= BasicDefinitions.PacketSizeBytes)
					{
						var ts = BitConverter.ToInt32(bytes, 0);               // データ長情報から受信すべきデータ数
						// Valid lengths are 4 through 1,048,575. A body shorter than the 4-byte
						// header cannot be parsed, and one at or above the 1 MiB limit closes the
						// connection and ends the loop.
						if (ts < BasicDefinitions.PacketSizeBytes || ts >= BasicDefinitions.DefaultMaxReceiveBufferSize)
						{                                          // 受信バッファの範囲外ならスレッド終了
							cs.Close();
							break;
						}
						var packetSize = ts;
						var receiveBuffer = new byte[ts];        // 受信バッファを確保して受信開始
						while (ts > 0)
						{
							task.Polling();	// キャンセルされてたらthrowする
							// Both operands equal the bytes still missing, so each Read asks for
							// the rest of the body. For example, a 5000-byte body may arrive over
							// several reads until ts reaches 0.
							var rsize = Math.Min(packetSize - ds, ts);
							n = networkStream.Read(receiveBuffer, ds, rsize);
							// Zero bytes means the peer closed mid-packet. EndOfStreamException
							// derives from IOException, so it lands in the IOException handler
							// below.
							if (n == 0) throw new EndOfStreamException();   // 途中で切断された
							ts -= n; ds += n;
						}
						// データ受信終了
						var decoded = OnPacketDecode(cs, receiveBuffer);      // 必要に応じて受信データを加工して返す仮想メソッド呼び出し
						if (decoded == null)              // null のときは受信した不正データを外に出す
						{
							// The raw buffer that could not be decoded is passed to the handler. A
							// true result closes the connection and stops the loop; otherwise the
							// packet is skipped.
							cs.ReceivedInvalidPacketCount++;
							if (ReceivedInvalidPacket != null)
							{
								if (ReceivedInvalidPacket(this, cs, cs.ReceivedInvalidPacketCount, receiveBuffer))
								{
									cs.Close();
									break;
								}
							}
							continue;
						}
						receiveBuffer = decoded;
						// The low six bits of the first decoded byte give the command. Normal is
						// 0, so any higher value is a system command.
						var command = (byte)(receiveBuffer[0] & TCPHeaderBit.SystemCommandNo);        // システムコマンド取得
						if (command > (byte)TCPSystemCommand.Normal)   // Pingを受けたときなどはここで処理
						{
							// The 4-byte header is stripped before dispatch, so a 10-byte decoded
							// buffer yields a 6-byte payload.
							var pkt = new byte[receiveBuffer.Length - TCPHeaderBit.HeaderSize];
							Buffer.BlockCopy(receiveBuffer, TCPHeaderBit.HeaderSize, pkt, 0, receiveBuffer.Length - TCPHeaderBit.HeaderSize);
							OnSystemCommand(cs, command, pkt);   // システムコマンドは暗号化の有無に関わらず処理する
						}
						else                                    // 通常コマンドのとき
						{
							// Normal packets from a connection that is not authenticated are
							// dropped without any event.
							if (cs.IsAuthenticated)              // 認証依頼状態のときは切り分け処理を行う
							{
								var pkt = new byte[receiveBuffer.Length - TCPHeaderBit.HeaderSize];
								Buffer.BlockCopy(receiveBuffer, TCPHeaderBit.HeaderSize, pkt, 0, receiveBuffer.Length - TCPHeaderBit.HeaderSize);
								// Packets that OnReceivedPacket does not consume are queued in
								// ReadPackets for the application to read.
								if (!OnReceivedPacket(cs, pkt))
								{
									cs.ReadPackets.AddPacket(pkt);     // 受信バッファに書き込む
								}
							}
						}
					}
				}
			}
		}
        catch (OperationCanceledException)
        {
            _clientConnection.TryRemove(cs.ReceiveTask, out _);
            if (_clientConnectionIP.TryRemove(cs.IP!, out _))   // 先に取り除いたスレッドだけが閉じる
            {
                if (ClosedClientConnection != null)
                {
                    ClosedClientConnection(this, cs);
                }
                cs.ClientSocket.Close();
            }
        }
        catch (IOException)
        {
            _clientConnection.TryRemove(cs.ReceiveTask, out _);
            if (_clientConnectionIP.TryRemove(cs.IP!, out _))
            {
                if (ClosedClientConnection != null)
                {
                    ClosedClientConnection(this, cs);
                }
                cs.ClientSocket.Close();
            }
        }
        catch (Exception ex)
        {
            // Exceptions other than socket and disposed-object errors propagate out of the receive
            // thread. Those two kinds go through the same single-close removal and are reported
            // through NetworkError.
            if (ex is not SocketException && ex is not ObjectDisposedException)
            {
                throw;
            }
            _clientConnection.TryRemove(cs.ReceiveTask, out _);
            if (_clientConnectionIP.TryRemove(cs.IP!, out _))
            {
                cs.ClientSocket.Close();
                if (NetworkError != null)
                {
                    NetworkError(this, cs, ex);
                }
            }
        }
    }
}
