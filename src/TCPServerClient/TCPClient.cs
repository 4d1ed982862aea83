/*
 * A TCP client whose Connect returns at once and connects on a background task. On success it
 * starts a send loop, a receive loop and a ping timer. Writes add a header byte and wait in
 * _writePackets; the send loop may compress each one and then writes a length prefix and the
 * packet. The receive loop reads the prefix and the body, decompresses, and passes the packet to
 * the system-command handler, the raw-packet callback or _readPackets. On cancel, each loop swaps
 * _sendTask to null, so whichever loop finishes second closes the socket and raises Closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using cssys;

namespace TCPServerClient;

public class TCPClient
{
	public const int DefaultPort = 50000;
	protected volatile TcpClient? _client;
	protected volatile STask? _receiveTask = null;
	protected volatile STask? _sendTask = null;
	protected volatile Timer? _remoteCloseCheckTimer = null;
	protected PacketBuffer? _readPackets = null;
	protected PacketBuffer? _writePackets = null;
	protected string? _host;
	protected int _port;
	protected int _receivedInvalidPacketCount = 0;
	protected bool _isAuthenticated = false;
	protected Stopwatch? _stopWatch = null;

	/// <summary>
	/// True while either loop still holds its task reference, which also covers the shutdown window
	/// after one loop has exited.
	/// </summary>
	public bool IsConnected => _receiveTask != null || _sendTask != null;
	public string Host => _host!;
	public int Port => _port;
	public bool HasReadPackets => _readPackets != null && _readPackets.HasPackets;
	public bool IsAuthenticated => _isAuthenticated;

	public Action<TCPClient>? Connected;

	public Action<TCPClient>? Closed;

	public Action<TCPClient>? Timeouted;

	public Func<TCPClient, byte[], bool>? ReceivedRawPacket;

	public Func<TCPClient, int, bool>? ReceivedInvalidPacket;

	public Action<TCPClient, Exception>? NetworkError;

	public int CompressSizeThreshold { get; set; }

	/// <summary>
	/// The port is only stored here; Connect replaces it.
	/// </summary>
	public TCPClient(int port = DefaultPort)
	{
		_port = port;
		CompressSizeThreshold = BasicDefinitions.DefaultCompressSizeThreshold;
	}

	/// <summary>
	/// The result is reported later through Connected or NetworkError, not by this call; a second
	/// call while a loop is still running throws.
	/// </summary>
	public virtual void Connect(string host, int port = DefaultPort)
	{
		if(IsConnected == false) {
			_host = host;
			_port = port;
			_receivedInvalidPacketCount = 0;
			_client = new TcpClient();
			STask.TaskStart(ConnectingThread);
		} else {
			throw new Exception("既にクライアントは接続を行っています。");
		}
	}

	/// <summary>
	/// The packet is dropped silently when there is no write buffer, both before the connection is
	/// made and after the send loop exits.
	/// </summary>
	public void Write(byte[] array, int size = -1, bool crypt = true)
	{
		if(_writePackets != null) {
			if(size < 0) {
				size = array.Length;
			}
			byte[] pkt = new byte[size + TCPHeaderBit.HeaderSize];
			pkt[0] = (byte)((size < CompressSizeThreshold ? 0 : TCPHeaderBit.Compress) | (crypt ? TCPHeaderBit.Crypto : 0));
			Buffer.BlockCopy(array, 0, pkt, TCPHeaderBit.HeaderSize, size);
			_writePackets.AddPacket(pkt, size + TCPHeaderBit.HeaderSize);
		}
	}

	public void SystemWrite(byte command, byte[] array, int size = -1, bool crypt = true)
	{
		if(_writePackets != null) {
			if(size < 0) {
				size = array.Length;
			}
			byte[] pkt = new byte[size + TCPHeaderBit.HeaderSize];
			pkt[0] = (byte)((size < CompressSizeThreshold ? 0 : TCPHeaderBit.Compress) | (crypt ? TCPHeaderBit.Crypto : 0) | (command & TCPHeaderBit.SystemCommandNo));
			Buffer.BlockCopy(array, 0, pkt, TCPHeaderBit.HeaderSize, size);
			_writePackets.AddPacket(pkt, size + TCPHeaderBit.HeaderSize);
		}
	}

	/// <summary>
	/// Waits by default; returns null when not connected.
	/// </summary>
	public byte[]? ReadPacket(bool wait = true) => _readPackets?.GetPacket(wait);

	public virtual void Close()
	{
		if(IsConnected) {
			_remoteCloseCheckTimer?.Dispose();
			_remoteCloseCheckTimer = null;
			// The local copy matters because the receive loop's cancel handler may swap _sendTask
			// to null as soon as the receive task is cancelled.
			STask sendTask = _sendTask!;
			_receiveTask!.Cancel();
			sendTask.Cancel();
		}
	}

	/// <summary>
	/// The whole packet, header byte included, is compressed, so decompressing gives back the
	/// original header that the receive loop then strips. If compression fails or the output is
	/// larger, the compress bit is cleared and the packet is sent as is.
	/// </summary>
	protected virtual byte[]? OnPacketEncode(byte[] pkt)
	{
		if((pkt[0] & TCPHeaderBit.Compress) != 0) {
			byte[] compPkt;
			try {
				compPkt = SLZ4.Compress(pkt, 0, pkt.Length);
				if(compPkt.Length > pkt.Length) {
					pkt[0] &= 0xFF ^ TCPHeaderBit.Compress;
					return pkt;
				}
			} catch(Exception) {
				pkt[0] &= 0xFF ^ TCPHeaderBit.Compress;
				return pkt;
			}

			// The flag byte goes in the low byte and the uncompressed length above bit 8; for
			// example, 1000 bytes gives flags | 256000. OnPacketDecode reads this length back with
			// the CompressSize mask and shift.
			int headerAndSize = pkt[0] | (pkt.Length << 8);
			var buffer = new byte[compPkt.Length + TCPHeaderBit.HeaderSize];
			Buffer.BlockCopy(BitConverter.GetBytes(headerAndSize), 0, buffer, 0, TCPHeaderBit.HeaderSize);
			Buffer.BlockCopy(compPkt, 0, buffer, TCPHeaderBit.HeaderSize, compPkt.Length);
			return buffer;
		}
		return pkt;
	}

	protected virtual byte[]? OnPacketDecode(byte[] pkt)
	{
		// Null means the packet could not be decompressed, and the receive loop counts it as
		// invalid.
		if((pkt[0] & TCPHeaderBit.Compress) != 0) {
			int completeSize = (int)((BitConverter.ToInt32(pkt, 0) & TCPHeaderBit.CompressSize) >> TCPHeaderBit.CompressSizeShift);
			try {
				return SLZ4.Decompress(pkt, TCPHeaderBit.HeaderSize, pkt.Length - TCPHeaderBit.HeaderSize, completeSize);
			} catch(Exception) {
				return null;
			}
		}
		return pkt;
	}

	/// <summary>
	/// Each Ping from the remote side resets the stopwatch that the timer checks against
	/// PingTimeOut.
	/// </summary>
	protected virtual void OnSystemCommand(byte command, byte[] pkt)
	{
		if(command == (byte)TCPSystemCommand.Ping) {
			_stopWatch!.Restart();
		}
	}

	/// <summary>
	/// True only when a callback exists and returns true, which marks the packet as consumed so it
	/// is not queued.
	/// </summary>
	protected virtual bool OnReceivedPacket(byte[] pkt) => ReceivedRawPacket?.Invoke(this, pkt) == true;

	public void CallReceivedInvalidPacketEvent(TCPClient client)
	{
		// Close is requested only when the handler returns true for the current count.
		++_receivedInvalidPacketCount;
		if(ReceivedInvalidPacket?.Invoke(client, _receivedInvalidPacketCount) == true) {
			Close();
		}
	}

	protected void ConnectingThread(STask task)
	{
		try {
			_client!.Connect(_host!, _port);
			// The buffers are created before the loops start because both loops use them without
			// null checks.
			_readPackets = new PacketBuffer();
			_writePackets = new PacketBuffer();
			_receiveTask = STask.TaskStart(ReceiveThread);
			_sendTask = STask.TaskStart(SendThread);
			_remoteCloseCheckTimer = new Timer(RemoteCloseCheckTimer, null, TimeSpan.FromSeconds(BasicDefinitions.CloseCheckTimerInterval), TimeSpan.FromSeconds(BasicDefinitions.CloseCheckTimerInterval));
			_stopWatch = Stopwatch.StartNew();
			Connected?.Invoke(this);
		} catch(SocketException ex) {
			_client!.Close();
			_client = null;
			_readPackets = null;
			_writePackets = null;
			NetworkError?.Invoke(this, ex);
		}
	}

	/// <summary>
	/// Runs every CloseCheckTimerInterval seconds: it sends a one-byte unencrypted Ping, and if no
	/// Ping has come back within PingTimeOut seconds it raises Timeouted and closes.
	/// </summary>
	protected void RemoteCloseCheckTimer(object? state)
	{
		if(_client != null) {
			SystemWrite((byte)TCPSystemCommand.Ping, new byte[1], 1, false);
			if(_stopWatch!.Elapsed.TotalSeconds > BasicDefinitions.PingTimeOut) {
				Timeouted?.Invoke(this);
				Close();
			}
			// The hook receives Environment.TickCount64 in milliseconds.
			OnTimerProcess(Environment.TickCount64);
		}
	}

	protected virtual void OnTimerProcess(long nmillis)
	{
	}

	protected void SendThread(STask task)
	{
		try {
			var stream = _client!.GetStream();
			while(true) {
				// Cancellation is checked about once a millisecond, and the queue is emptied fully
				// before the next check.
				Thread.Sleep(1);
				task.Polling();
				while(_writePackets!.HasPackets) {
					byte[] pkt = _writePackets.GetPacket(false);
					byte[]? convertedPacket = OnPacketEncode(pkt);
					// The length prefix counts only the encoded packet and uses the first
					// PacketSizeBytes bytes of the int.
					byte[] sizeBuf = BitConverter.GetBytes(convertedPacket!.Length);
					stream.Write(sizeBuf, 0, BasicDefinitions.PacketSizeBytes);
					stream.Write(convertedPacket, 0, convertedPacket.Length);
					stream.Flush();
				}
			}
		} catch(OperationCanceledException) {
			// The first loop to reach this point gets the task back and leaves closing to the
			// other loop, which then sees null.
			if(Interlocked.Exchange(ref _sendTask, null) == null) {	// 後に終わったスレッドが閉じる
				Closed?.Invoke(this);
				_client!.Close();
				_client = null;
			}
			_receiveTask = null;
			_sendTask = null;
			_writePackets = null;
		} catch(SocketException ex) {
			// The socket is closed here only if the other loop has already cleared _sendTask.
			if(_sendTask == null) {
				NetworkError?.Invoke(this, ex);
				_client!.Close();
				_client = null;
			}
			_receiveTask = null;
			_sendTask = null;
			_writePackets = null;
		} catch(IOException) {
			if(_client != null) {
				Closed?.Invoke(this);
			}
			if(_sendTask == null) {
				_client!.Close();
				_client = null;
			}
			_receiveTask = null;
			_sendTask = null;
			_writePackets = null;
		}
	}

	protected void ReceiveThread(STask task)
	{
		int receivedSize;
		try {
			receivedSize = 0;
			byte[] sizeBuf = new byte[BasicDefinitions.PacketSizeBytes];
			NetworkStream stream = _client!.GetStream();
			while(true) {
				Thread.Sleep(1);
				task.Polling();
				if(stream.DataAvailable) {
					// A single read may return fewer bytes than the prefix needs.
					int ds = stream.Read(sizeBuf, 0, BasicDefinitions.PacketSizeBytes);
					if(ds < BasicDefinitions.PacketSizeBytes) {	// ヘッダーが分かれて届いたときは残りを待つ
						stream.ReadExactly(sizeBuf, ds, BasicDefinitions.PacketSizeBytes - ds);
						ds = BasicDefinitions.PacketSizeBytes;
					}
					receivedSize = 0;
					if(ds >= BasicDefinitions.PacketSizeBytes) {
						int realpacketsize = BitConverter.ToInt32(sizeBuf, 0);
						// Close only requests cancellation; continue goes back to Polling, which
						// ends the loop.
						if(realpacketsize < BasicDefinitions.PacketSizeBytes || realpacketsize >= BasicDefinitions.DefaultMaxReceiveBufferSize) {	// 受信バッファの範囲外なら切断する
							Close();
							continue;
						}
						int packetsize = realpacketsize;
						byte[] recvdata = new byte[realpacketsize];
						while(realpacketsize > 0) {
							task.Polling();
							// Both terms equal the bytes still missing; for example, a 10-byte
							// packet with a first read of 6 asks for 4 next.
							int rd = Math.Min(packetsize - receivedSize, realpacketsize);
							ds = stream.Read(recvdata, receivedSize, rd);
							// A zero-byte read means the remote side closed; the loop keeps going
							// until Polling sees the cancel.
							if(ds == 0) {	// 途中で切断された
								Close();
							}
							realpacketsize -= ds;
							receivedSize += ds;
						}
						recvdata = OnPacketDecode(recvdata)!;
						if(recvdata == null) {
							++_receivedInvalidPacketCount;
							if(ReceivedInvalidPacket?.Invoke(this, _receivedInvalidPacketCount) == true) {
								Close();
							}
						} else {
							// The command is taken from the decoded header byte; values above
							// Normal go to OnSystemCommand without the header.
							byte command = (byte)(recvdata[0] & TCPHeaderBit.SystemCommandNo);
							if(command > (byte)TCPSystemCommand.Normal) {
								var data = new byte[recvdata.Length - TCPHeaderBit.HeaderSize];
								Buffer.BlockCopy(recvdata, TCPHeaderBit.HeaderSize, data, 0, recvdata.Length - TCPHeaderBit.HeaderSize);
								OnSystemCommand(command, data);
							} else {
								var data = new byte[recvdata.Length - TCPHeaderBit.HeaderSize];
								Buffer.BlockCopy(recvdata, TCPHeaderBit.HeaderSize, data, 0, recvdata.Length - TCPHeaderBit.HeaderSize);
								// Packets not consumed by the callback wait in _readPackets for
								// ReadPacket.
								if(OnReceivedPacket(data) == false) {
									_readPackets!.AddPacket(data);
								}
							}
						}
					}
				}
			}
		} catch(OperationCanceledException) {
			if(Interlocked.Exchange(ref _sendTask, null) == null) {	// 後に終わったスレッドが閉じる
				Closed?.Invoke(this);
				_client!.Close();
				_client = null;
			}
			_receiveTask = null;
			_sendTask = null;
			_readPackets = null;
		} catch(IOException) {
			if(_client != null) {
				Closed?.Invoke(this);
			}
			if(_receiveTask == null) {
				_client!.Close();
				_client = null;
			}
			_receiveTask = null;
			_sendTask = null;
			_readPackets = null;
		} catch(Exception ex) {
			// Only socket and disposal errors are treated as a network close; any other exception
			// is rethrown and ends the loop.
			if(ex is SocketException || ex is ObjectDisposedException) {
				if(_receiveTask == null) {
					NetworkError?.Invoke(this, ex);
					_client!.Close();
					_client = null;
				}
				_receiveTask = null;
				_sendTask = null;
				_readPackets = null;
			} else {
				throw;
			}
		}
	}
}
