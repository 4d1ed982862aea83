/*
 * Per-connection state that server-side code fills in and drives: each connection has inbound and
 * outbound packet buffers, its own serializers, crypto and authentication fields, and a stopwatch.
 * Every write path turns its input into bytes and ends in Write(byte[]) or SystemWrite, which add
 * a header of flags and queue the packet in WritePackets. The read methods take one queued packet
 * from ReadPackets and decode it. Close expects SendTask, ReceiveTask and RemoteCloseCheckTimer to
 * have been assigned first, because it uses all three without null checks.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CsCPOH;
using CsSCPOH;
using cssys;
using static cssys.Crypto;

namespace TCPServerClient;

public class ClientConnection
{
	public IPEndPoint IP { get; set; } = null!;
	public PacketBuffer ReadPackets { get; protected set; } = null!;
	public PacketBuffer WritePackets { get; protected set; } = null!;
	public STask SendTask { get; set; } = null!;
	public STask ReceiveTask { get; set; } = null!;
	public Timer RemoteCloseCheckTimer { get; set; } = null!;
	public int ReceivedInvalidPacketCount { get; set; } = 0;
	public TcpClient ClientSocket { get; set; } = null!;
	public ICrypto? Cryptor { get; set; } = null;
	public bool IsAuthenticated { get; set; } = false;
	public Stopwatch StopWatch { get; set; } = null!;
	public int CompressSizeThreshold { get; set; }
	public Protocol WriteProtocol { get; set; } = null!;
	public Protocol ReadProtocol { get; set; } = null!;
	public SCPOHSerializeManager WriteSimpleProtocol { get; set; } = null!;
	public SCPOHSerializeManager ReadSimpleProtocol { get; set; } = null!;
	/// <summary>
	/// Packet id counter shared by all Write overloads; it is changed only through Interlocked in
	/// GetNextPacketId.
	/// </summary>
	protected int _nextPacketId = 1;

	public ClientConnection()
	{
		ReadPackets = new PacketBuffer();
		WritePackets = new PacketBuffer();
		WriteProtocol = new Protocol();
		ReadProtocol = new Protocol();
		WriteSimpleProtocol = new SCPOHSerializeManager();
		ReadSimpleProtocol = new SCPOHSerializeManager();
		ReceivedInvalidPacketCount = 0;
		Cryptor = null;
		IsAuthenticated = true;
		StopWatch = Stopwatch.StartNew();
	}

	public byte[]? ReadPacket(bool wait = false) => ReadPackets.GetPacket(wait);

	/// <summary>
	/// Returns null when no packet is queued, and with wait false it does not block; a decoding
	/// failure becomes an InvalidOperationException that keeps the SProtocolException as its inner
	/// exception.
	/// </summary>
	public IProtocolBase? ReadPacketObject(bool wait = false)
	{
		byte[]? rec = ReadPackets.GetPacket(wait);
		IProtocolBase? pkt;
		if(rec != null) {
			try {
				pkt = ReadProtocol.BytesToProtocolNoCompress(rec);
			} catch(SProtocolException ex) {
				throw new InvalidOperationException("Decoding object packet error occurred.", ex);
			}
		} else return null;
		return pkt;
	}

	/// <summary>
	/// Open, read and close on the one ReadSimpleProtocol must run in that order; a queued packet
	/// that decodes to null throws, while an empty queue returns null.
	/// </summary>
	public SPacketClass? readSimplePacket(bool wait)
	{
		byte[]? rec = ReadPackets.GetPacket(wait);
		if(rec != null) {
			ReadSimpleProtocol.DeserializeOpen(rec);
			SPacketClass? pkt = ReadSimpleProtocol.ReadPacket();
			ReadSimpleProtocol.Close();
			if(pkt != null) {
				return pkt;
			} else
				throw new InvalidOperationException("Decoding object packet error occurred.");
		}
		return null;
	}

	/// <summary>
	/// The new packet is one byte longer than size, with the marker byte first, so the compression
	/// threshold check in Write sees size + 1.
	/// </summary>
	public void WriteCustorm(byte[] array, int size = -1, bool crypt = true)
	{
		if(size < 0) {
			size = array.Length;
		}
		byte[] pkt = new byte[size + 1];
		pkt[0] = AESProtocolDefines.NonAESProtocolPacketBits;
		Buffer.BlockCopy(array, 0, pkt, 1, size);
		Write(pkt, -1, crypt);
	}

	/// <summary>
	/// The compress flag is set when size is at least CompressSizeThreshold; that property is never
	/// assigned here, so at its default of 0 every packet is flagged. Header bytes after the first
	/// stay zero.
	/// </summary>
	public void Write(byte[] array, int size = -1, bool crypt = true)
	{
		if(size < 0) {
			size = array.Length;
		}
		byte[] pkt = new byte[size + TCPHeaderBit.HeaderSize];
		pkt[0] = (byte)((size < CompressSizeThreshold ? 0 : TCPHeaderBit.Compress) | (crypt ? TCPHeaderBit.Crypto : 0));
		Buffer.BlockCopy(array, 0, pkt, TCPHeaderBit.HeaderSize, size);
		WritePackets.AddPacket(pkt, size + TCPHeaderBit.HeaderSize);
	}

	public void Write(IProtocolBase pkt, bool crypt)
	{
		try {
			byte[] bytes = WriteProtocol.ProtocolToBytesNoCompress(pkt);
			Write(bytes, -1, crypt);
		} catch(SProtocolException) {
			throw new ArgumentException("Illegal protocol packet.");
		}
	}

	public void SystemWrite(byte command, byte[] array, int size = -1, bool crypt = true)
	{
		if(size < 0) {
			size = array.Length;
		}
		byte[] pkt = new byte[size + TCPHeaderBit.HeaderSize];
		// The same flags as Write, plus the command masked into the SystemCommandNo bits of the
		// first byte.
		pkt[0] = (byte)((size < CompressSizeThreshold ? 0 : TCPHeaderBit.Compress) | (crypt ? TCPHeaderBit.Crypto : 0) | (command & TCPHeaderBit.SystemCommandNo));
		Buffer.BlockCopy(array, 0, pkt, TCPHeaderBit.HeaderSize, size);
		WritePackets.AddPacket(pkt, size + TCPHeaderBit.HeaderSize);
	}

	/// <summary>
	/// An id of 0 means unassigned, so a fresh id is given before the packet goes on to the
	/// two-argument overload with its own cipher flag.
	/// </summary>
	public void Write(Packet pkt)
	{
		if(pkt.packetId == 0) {
			pkt.packetId = GetNextPacketId();
		}
		Write(pkt, pkt.cipher);
	}

	public void Write(APacket pkt)
	{
		if(pkt.GetShort("packetId") == 0) {
			pkt.SetObject("packetId", GetNextPacketId());
		}
		// The packet id and cipher flag are read by key, so the packet must carry a cipher entry.
		Write(pkt, pkt.GetBoolean("cipher")!.Value);
	}

	public void Write(SPacketClass pkt, bool crypt)
	{
		if(pkt.PacketId == 0) {
			pkt.PacketId = GetNextPacketId();
		}
		// The one WriteSimpleProtocol is opened, written and closed in turn; a null result from
		// Close is reported as an illegal packet.
		WriteSimpleProtocol.SerializeOpenNoCompress();
		WriteSimpleProtocol.WritePacket(pkt);
		byte[]? bytes = WriteSimpleProtocol.Close();
		if(bytes != null) {
			Write(bytes, -1, crypt);
		} else {
			throw new ArgumentException("Illegal protocol packet.");
		}
	}

	public void Close()
	{
		// The send task is read into a local before the receive task is cancelled, so the later
		// cancel acts on the task present at entry.
		STask sendTask = SendTask;
		ReceiveTask.Cancel();
		sendTask.Cancel();
		RemoteCloseCheckTimer.Dispose();
	}

	/// <summary>
	/// Ids stay in 1..0x7fff: the counter starts at 1, so the first call gets val 2 and returns 2;
	/// at val 0x7fff it returns 0x7fff and resets the counter, and a racing val of 0x8000 gives
	/// 0x7fff % 0x7fff + 1 = 1.
	/// </summary>
	protected short GetNextPacketId()
	{
		int val = Interlocked.Increment(ref _nextPacketId);
		if(val >= 0x7fff)
			Interlocked.Exchange(ref _nextPacketId, 1);
		return (short)((val - 1) % 0x7fff + 1);	// 同時に呼ばれて0x7fffを超えても1から数え直す
	}
}
