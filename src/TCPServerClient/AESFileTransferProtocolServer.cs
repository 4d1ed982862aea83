/*
 * Serves file uploads, downloads and deletions that clients request through system commands on an
 * AES protocol connection. A StartFileTransfer request is parsed, its path is passed through the
 * optional callback and the alias table, and the file is opened. The resulting FileTransfer is
 * kept in _fileTransfers under the client-chosen id until a later command, the timeout timer or
 * the sending thread removes it. Upload chunks come in as ProgressFileTransfer and are
 * acknowledged one by one. Downloads are streamed by a FileSendingThread, which sends one chunk
 * and waits for the client's UploadProgressFileTransfer acknowledgement before sending the next.
 * The IReceivedFilePacketServer callback is told of each start, progress, completion, error and
 * timeout.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using cssys;
using CsCPOH;
using System.Timers;
using CsSCPOH;

namespace TCPServerClient
{
    /// <summary>
    /// Provides a server for file transfer about ProtocolClient
    /// </summary>
    public class AESFileTransferProtocolServer : AESProtocolServer
    {
        #region fileds of members
        /// <summary>
        /// Callback for a event of sending file
        /// </summary>
        protected IReceivedFilePacketServer _iReceivedFilePacket;

        /// <summary>
        /// Timer for trasferring timeout
        /// </summary>
        private System.Timers.Timer _timer;

        /// <summary>
        /// Directory aliases for file transfer
        /// </summary>
        protected ConcurrentDictionary<string, string> _aliases = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// File transferings
        /// </summary>
        protected ConcurrentDictionary<long, FileTransfer> _fileTransfers = new ConcurrentDictionary<long, FileTransfer>();

        /// <summary>
        /// File bulk size
        /// </summary>
        private int _fileBulkSize = BasicDefinitions.DefaultMaxReceiveBufferSize - TCPFileTransferDefines.FileBulkSizeSubtractValueFromReceiveBufferSize;

        /// <summary>
        /// It returns a error if the file already exists on server
        /// </summary>
        private bool _isErrorFileExistsOnUpload;

        /// <summary>
        /// Whether the server can access a file by an absolute path.
        /// </summary>
        private bool _canAccessFullPath;
        #endregion

        #region constructors
        /// <summary>
        /// Constructs an object of this class
        /// </summary>
        /// <param name="port">a port number(default is 50000)</param>
        public AESFileTransferProtocolServer(int port = DefaultPort)
            : base(port)
        {
            // System.Timers.Timer raises Elapsed every 9000 ms on a thread-pool thread.
            // TransferTimeoutTimer can therefore run while OnSystemCommand or a sending thread is
            // changing _fileTransfers, and enumerating a ConcurrentDictionary does not throw when
            // entries change meanwhile. Setting Enabled starts the timer here, so timeouts are
            // checked from construction on.
            _timer = new System.Timers.Timer(9000);
            _timer.Elapsed += TransferTimeoutTimer;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        #endregion

        #region properties
        /// <summary>
        /// File bulk size
        /// </summary>
        public int BulkBufferSize
        {
            // This value is read by FileSendingThread for the size of its buffer and each file
            // read, so it only sizes download chunks. Upload chunk sizes come from the client. No
            // range check is made on set.
            get { return _fileBulkSize;}
            set { _fileBulkSize = value; }
        }

        /// <summary>
        /// Gets or sets a callback method for file transfer.
        /// </summary>
        public IReceivedFilePacketServer ReceivedFilePacket
        {
            // When this is null, every notification is skipped, and StartFileTransfer uses the
            // client's path unchanged and replies with an empty PSystemFileData.
            get { return _iReceivedFilePacket; }
            set { _iReceivedFilePacket = value; }
        }

        /// <summary>
        /// Gets or sets whether to send error code if the file already exists on client
        /// </summary>
        public bool IsErrorFileExistsOnUpload
        {
            // When this is true, an upload to an existing file is refused with
            // FtErrorFileExistAlready. When it is false, FileMode.Create truncates and overwrites
            // the existing file.
            get { return _isErrorFileExistsOnUpload; }
            set { _isErrorFileExistsOnUpload = value; }
        }

        /// <summary>
        /// Gets or sets whether to allow access an absolute path file by user.
        /// </summary>
        public bool CanAccessFullPath
        {
            // When this is true, ConvertFilePathIncludingAlias returns a path without '@' exactly
            // as given. When it is false, such a path is placed under the default alias directory,
            // or refused if that alias is not registered.
            get { return _canAccessFullPath; }
            set { _canAccessFullPath = value; }
        }
        #endregion

        #region methods of server
        /// <summary>
        /// Add a alias of directory.
        /// </summary>
        /// <param name="alias">alias name(ex. "@img")</param>
        /// <param name="path">path of real directory.(use '/' instead of '\')</param>
        public void AddDirAlias(string alias, string path)
        {
            // TryAdd keeps the first mapping, so registering an alias that already exists leaves
            // the old directory in place and the false result is discarded. Environment variables
            // are expanded once, here. Lookups use the text between '@' and the first '/', without
            // the '@'. That text is the key a request must match.
            _aliases.TryAdd(alias, Environment.ExpandEnvironmentVariables(path));
        }

        /// <summary>
        /// Add aliases for directory.
        /// </summary>
        /// <param name="aliases">aliases for directory.</param>
        public void AddAllDirAriases(Dictionary<string, string> aliases)
        {
            foreach(KeyValuePair<string, string> pair in aliases)
            {
                // This follows the same rule as AddDirAlias for each entry: a key already in the
                // table keeps its existing directory, and the new value is dropped silently.
                _aliases.TryAdd(pair.Key, Environment.ExpandEnvironmentVariables(pair.Value));
            }
        }

        /// <summary>
        /// Converts a file path including alias to an actual full path.
        /// </summary>
        /// <param name="path">file path</param>
        /// <returns></returns>
        public string ConvertFilePathIncludingAlias(string path)
        {
            // This returns an absolute-free joined path, or null to refuse it, and
            // StartFileTransfer turns null into an "NA" error. For example, with alias "img"
            // mapped to "/data/img", the path "@img/a/b.png" gives aliasEnd 4, key "img" and rest
            // "a/b.png", and the result is "/data/img/a/b.png". The path "@img/../x" joins to
            // "/data/img/../x", whose relative path from the alias is "../x", so it is refused.
            string aliasedPath = null;
            if(path.StartsWith("@"))
            {
                // Only a forward slash ends the alias name. "@img" with no '/' is refused
                // outright, even when the alias exists.
                int aliasEnd = path.IndexOf('/');
                if(aliasEnd < 0) { return null; }
                // Substring(1, aliasEnd - 1) drops the leading '@'. "@/x" yields an empty key,
                // which matches only if an empty alias was registered.
                string aliasString = path.Substring(1, aliasEnd - 1);
                if(!_aliases.ContainsKey(aliasString)) { return null; }
                aliasedPath = _aliases[aliasString];
                path = path.Substring(aliasEnd + 1);
            }
            else
            {
                if(!_canAccessFullPath)
                {
                    if(!_aliases.ContainsKey(TCPFileTransferDefines.DefaultAliasName)) { return null; }
                    aliasedPath = _aliases[TCPFileTransferDefines.DefaultAliasName];
                }
                else
                {
                    // With full-path access, the caller's path is returned as is, with no alias or
                    // containment check.
                    return path;
                }
            }
            // Path.Join only concatenates with a separator and, unlike Path.Combine, does not
            // discard aliasedPath when path is rooted. "/etc/x" therefore stays inside the alias
            // directory.
            string joinedPath = System.IO.Path.Join(aliasedPath, path);
            // 別名のフォルダの外を指すパス（".."など）は変換できない
            string relativePath = System.IO.Path.GetRelativePath(aliasedPath, joinedPath);
            // GetRelativePath resolves both paths to full paths, so ".." segments are collapsed
            // before the comparison. A result of exactly "..", one starting with "../" (using the
            // platform separator), or a rooted result such as another drive means the joined path
            // lies outside the alias directory.
            if(relativePath == ".." || relativePath.StartsWith(".." + System.IO.Path.DirectorySeparatorChar) || System.IO.Path.IsPathRooted(relativePath)) { return null; }
            return joinedPath;
        }
        #endregion

        #region overriding methods of ProtocolServer
        /// <summary>
        /// Receives a string as a request of system request.
        /// </summary>
        /// <param name="cc">client connection</param>
        /// <param name="command">system command</param>
        /// <param name="pkt">packet</param>
        protected override void OnSystemCommand(ClientConnection cc, byte command, byte[] pkt)
        {
            // The base class handles each command first. The switch below reacts only to the
            // file-transfer commands and ignores the rest.
            base.OnSystemCommand(cc, command, pkt);

            switch((TCPSystemCommand)command)
            {
                case TCPSystemCommand.StartFileTransfer:
                    #region start file transfer.
                    // These are declared before the try so the catch can close any opened stream
                    // and report the id. If parsing fails early, operation stays -1 and id stays
                    // 0.
                    FileTransfer fileTransfer = null;
                    long id = 0;
                    int operation = -1;
                    long fileSize = 0;
                    try
                    {
                        // get file path
                        ByteBuffer bb = new ByteBuffer(pkt, 0);
                        // The request layout is operation byte, path string, id long, then an int
                        // length followed by the serialized PSystemFileData. For uploads only,
                        // another int length and an optional application packet follow.
                        operation = bb.GetByte();
                        string path = bb.GetString();
                        string basicPath = path;
                        // The id is chosen by the client and is the key under which every later
                        // command for this transfer finds its state.
                        id = bb.GetLong();
                        int fileDataSize = bb.GetInt();
                        byte[] fileDataOctets = bb.GetByteArray(fileDataSize);
                        PSystemFileData fileData = new PSystemFileData();
                        fileData.FromBytes(fileDataOctets);
                        fileSize = fileData.size;

                        PSystemFileData resultFileData = null;
                        if(_iReceivedFilePacket != null)
                        {
                            // The callback may rewrite the path, and returning null refuses the
                            // request with "ED" (access denied). It may also supply
                            // resultFileData, which is sent back in the success reply.
                            path = _iReceivedFilePacket.OnStartFileTransfer(operation, this, id, cc, path, fileData, out resultFileData);
                        }
                        resultFileData ??= new PSystemFileData();   // コールバックが結果を返さないときは空の結果を返す

                        // An upload may carry an application packet, which is handed to
                        // OnReceivingFilePacket before the path is resolved, so the callback can
                        // change the path again.
                        if(operation == FileTransferCommand.SOP_Receive)
                        {
                            int packetSize = bb.GetInt();
                            if(packetSize > 0)
                            {
                                byte[] octets = bb.GetByteArray(packetSize);
                                try
                                {
                                    // The object protocol is tried first. SProtocolException, or
                                    // InvalidCastException when the result is not an APacket,
                                    // falls back to decoding with the connection's simple protocol
                                    // reader.
                                    object obj = cc.ReadProtocol.BytesToProtocolNoCompress(octets);
                                    if(_iReceivedFilePacket != null)
                                    {
                                        path = _iReceivedFilePacket.OnReceivingFilePacket(id, cc, (APacket)obj, path, fileData);
                                    }
                                }
                                catch(Exception e)
                                {
                                    if(e is SProtocolException || e is InvalidCastException)
                                    {
                                        // The reader on the connection is opened on these bytes,
                                        // read and closed in sequence. A null packet raises an
                                        // exception whose message has no known prefix, so the
                                        // outer handler rethrows it without sending a reply.
                                        cc.ReadSimpleProtocol.DeserializeOpen(octets, -1);
                                        SPacketClass packet = cc.ReadSimpleProtocol.ReadPacket();
                                        cc.ReadSimpleProtocol.Close();
                                        if(packet != null)
                                        {
                                            if(_iReceivedFilePacket != null)
                                            {
                                                path = _iReceivedFilePacket.OnReceivingFilePacket(id, cc, packet, path, fileData);
                                            }
                                        }
                                        else
                                        {
                                            throw new InvalidOperationException("Decoding object packet error occurred.");
                                        }
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }
                        }

                        if(path == null)
                        {
                            // The "ED" prefix, like the others thrown below, is matched in the
                            // catch at the end of this case to pick the error code sent to the
                            // client.
                            throw new System.Exception("ED:" + basicPath);
                        }
                        path = ConvertFilePathIncludingAlias(path);
                        if(path == null)
                        {
                            string[] commands = basicPath.Split(':');
                            if(commands.Length < 2) { throw new System.Exception("NA:" + basicPath); }
                            // The message carries the text between the first and second ':' of the
                            // original path. For example, "C:/x" gives "NA:/x". Only the prefix
                            // affects the reply.
                            throw new System.Exception("NA:" + commands[1]);
                        }

                        SPath f = new SPath(path);

                        // The stored path is the converted full path. The constructor stamps
                        // updateTime, which the timeout timer compares against.
                        fileTransfer = new FileTransfer(operation, path, fileData, cc);

                        switch(operation)
                        {
                            case FileTransferCommand.SOP_Receive:
                                #region upload
                                // The size the client declared becomes the denominator for upload
                                // progress, and it can later be changed by UpdateFileTransferSize.
                                // FileMode.Create creates the file or truncates an existing one.
                                if(_isErrorFileExistsOnUpload && f.IsExists) { throw new System.Exception("XF:" + basicPath); }
                                fileTransfer.size = fileSize;

                                try
                                {
                                    fileTransfer.fos = new FileStream(f.SlashedFullPath, FileMode.Create);
                                }
                                catch(Exception)
                                {
                                    // Any open failure, whatever its type, is reported as an I/O
                                    // error ("EF").
                                    throw new System.Exception("EF:" + basicPath);
                                }

                                // The header written here has a fixed length of
                                // FileAttributeByteLength and contains the signature, isDir,
                                // isCompressed, originalSize and optionalAttributes, with -1
                                // standing for none. The remainder is zero-padded so the content
                                // always starts at the same offset. The download branch reads back
                                // exactly this layout.
                                if(fileData.fileAttributesAddition)
                                {
                                    // It can not restore file attributes, but save their to file.
                                    ByteBuffer bf = new ByteBuffer(TCPFileTransferDefines.FileAttributeByteLength);
                                    bf.PutByteArray(StringUtil.GetSigniture4(TCPFileTransferDefines.FileAttributeSigniture), 4);
                                    bf.PutBool(fileData.isDir);
                                    bf.PutBool(fileData.isCompressed);
                                    bf.PutLong(fileData.originalSize.Value);
                                    bf.PutInt(fileData.optionalAttributes.HasValue ? fileData.optionalAttributes.Value : -1);
                                    // resid is the header length minus the bytes written so far,
                                    // which is the zero padding needed to fill the header.
                                    int resid = TCPFileTransferDefines.FileAttributeByteLength - bf.Size;
                                    bf.PutByteArray(new byte[resid], resid);
                                    fileTransfer.fos.Write(bf.ToArray(), 0, bf.Size);
                                }
                                break;
                                #endregion
                            case FileTransferCommand.SOP_Send:
                                #region download
                                // The file's size on disk is first sent to the client through
                                // resultFileData.size. It is reduced below if the file begins with
                                // an attribute header.
                                if(!f.IsExists) { throw new System.Exception("NF:" + basicPath); }
                                fileTransfer.size = f.Size;
                                resultFileData.size = fileTransfer.size;
                                try
                                {
                                    fileTransfer.fis = new FileStream(f.SlashedFullPath, FileMode.Open, FileAccess.Read);
                                }
                                catch(Exception)
                                {
                                    throw new System.Exception("EF:" + basicPath);
                                }

                                {
                                    // The first FileAttributeByteLength bytes are read. If they
                                    // are complete and start with the signature, they are parsed
                                    // into resultFileData, and the header length is subtracted
                                    // from both sizes so the client sees only the content size.
                                    // The stream is then left after the header, so the sending
                                    // thread never transmits it. For example, a 1000-byte file
                                    // with header length H reports 1000 - H.
                                    byte[] signiture = new byte[TCPFileTransferDefines.FileAttributeByteLength];
                                    bool noAttributes = true;
                                    if(fileTransfer.fis.Read(signiture, 0, TCPFileTransferDefines.FileAttributeByteLength) == TCPFileTransferDefines.FileAttributeByteLength)
                                    {
                                        ByteBuffer bf = new ByteBuffer(signiture, 0);
                                        if(StringUtil.CheckSigniture4(bf.GetByteArray(4), 0, TCPFileTransferDefines.FileAttributeSigniture))
                                        {
                                            PSystemFileData fd = resultFileData;
                                            fd.fileAttributesAddition = true;
                                            fd.isDir = bf.GetBool();
                                            fd.isCompressed = bf.GetBool();
                                            fd.originalSize = bf.GetLong();
                                            fd.optionalAttributes = bf.GetInt();
                                            // The -1 written on upload for "no optional
                                            // attributes" is turned back into null here.
                                            if(fd.optionalAttributes.GetValueOrDefault() == -1) { fd.optionalAttributes = null; }
                                            fileTransfer.size -= TCPFileTransferDefines.FileAttributeByteLength;
                                            fd.size -= TCPFileTransferDefines.FileAttributeByteLength;
                                            noAttributes = false;
                                        }
                                    }

                                    // A file shorter than the header, or without the signature, is
                                    // rewound and sent whole.
                                    if(noAttributes) { fileTransfer.fis.Seek(0, SeekOrigin.Begin); }
                                }

                                #endregion
                                break;
                            // A deletion completes within this request. The completion callback
                            // runs before the success reply, and no entry is added to
                            // _fileTransfers.
                            case FileTransferCommand.SOP_Delete:
                                #region delete
                                if(!f.IsExists) { throw new System.Exception("NF:" + basicPath); }
                                fileTransfer.size = f.Size;
                                try
                                {
                                    System.IO.File.Delete(f.SlashedFullPath);
                                }
                                catch(Exception)
                                {
                                    throw new System.Exception("EF:" + basicPath);
                                }
                                if(_iReceivedFilePacket != null)
                                {
                                    _iReceivedFilePacket.OnCompletedFileTransfer(operation, this, id, cc, fileTransfer.path, fileTransfer.fileData);
                                }
                                #endregion
                                break;
                        }

                        if(operation != FileTransferCommand.SOP_Delete)
                        {
                            // Uploads and downloads are registered so later commands with the same
                            // id can find them. TryAdd leaves an existing entry with the same id
                            // untouched.
                            _fileTransfers.TryAdd(id, fileTransfer);
                        }

                        // OK
                        bb = new ByteBuffer(512);
                        // The success reply is FtStartCommandSucceeded, the id, and a
                        // length-prefixed PSystemFileData. For downloads, this carries the content
                        // size and any header attributes.
                        bb.PutByte(FileTransferCommand.FtStartCommandSucceeded);
                        bb.PutLong(id);
                        byte[] fileDataBytes = resultFileData.ToBytes();
                        bb.PutInt(fileDataBytes.Length);
                        bb.PutByteArray(fileDataBytes, fileDataBytes.Length);
                        cc.SystemWrite((byte)TCPSystemCommand.TransferResult, bb.ToArray());
                        if(operation == FileTransferCommand.SOP_Send)
                        {
                            // 開始の応答より先にデータを送らない
                            fileTransfer.fileSendingThread = new FileSendingThread(this, fileTransfer, cc, id);
                        }
                    }
                    catch(Exception e)
                    {
                        // Streams opened before the failure are closed. A file already created by
                        // FileMode.Create for an upload is left on disk.
                        fileTransfer?.fos?.Close();
                        fileTransfer?.fis?.Close();
                        byte errorCode;
                        // Only the text before the first ':' selects the code. For example,
                        // "NF:docs/a.txt" maps to FtErrorFileNotFound. Any other message is
                        // rethrown wrapped, with no reply or callback.
                        string[] commands = e.Message.Split(':');
                        switch(commands[0])
                        {
                            case "NA":
                                errorCode = FileTransferCommand.FtErrorAliasNotFound;
                                break;
                            case "NF":
                                errorCode = FileTransferCommand.FtErrorFileNotFound;
                                break;
                            case "XF":
                                errorCode = FileTransferCommand.FtErrorFileExistAlready;
                                break;
                            case "EP":
                                errorCode = FileTransferCommand.FtErrorPacket;
                                break;
                            case "EF":
                                errorCode = FileTransferCommand.FtErrorIO;
                                break;
                            case "ED":
                                errorCode = FileTransferCommand.FtErrorAccessDenied;
                                break;
                            default:
                                throw new Exception(e.Message, e);
                        }

                        // The error reply is 9 bytes: one error byte followed by the 8-byte id,
                        // which is 0 if parsing failed before the id was read.
                        ByteBuffer s = new ByteBuffer(9);
                        s.PutByte(errorCode);
                        s.PutLong(id);
                        cc.SystemWrite((byte)TCPSystemCommand.TransferResult, s.ToArray());

                        if(_iReceivedFilePacket != null)
                        {
                            // The callback gets null path and file data when the failure came
                            // before the FileTransfer was built.
                            if(fileTransfer == null)
                            {
                                _iReceivedFilePacket.OnErrorFileTransfer(operation, errorCode, this, id, cc, null, null);
                            }
                            else
                            {
                                _iReceivedFilePacket.OnErrorFileTransfer(operation, errorCode, this, id, cc, fileTransfer.path, fileTransfer.fileData);
                            }
                        }
                    }
                    break;
                #endregion
                case TCPSystemCommand.UpdateFileTransferSize:
                    #region update file transfer size
                    // The payload is the id and the new total size. For an upload, this changes
                    // the denominator used for later progress ratios.
                    ByteBuffer bd = new ByteBuffer(pkt, 0);
                    long id2 = bd.GetLong();
                    long fileSize2 = bd.GetLong();
                    if(_fileTransfers.ContainsKey(id2))
                    {
                        _fileTransfers[id2].size = fileSize2;
                    }
                    else
                    {
                        // For an unknown id, the same 9-byte error layout is built by hand: the
                        // error byte, then the id as BitConverter bytes.
                        byte[] resp = new byte[9];
                        resp[0] = FileTransferCommand.FtErrorUnknown;
                        Buffer.BlockCopy(BitConverter.GetBytes(id2), 0, resp, 1, 8);
                        cc.SystemWrite((byte)TCPSystemCommand.TransferResult, resp);
                        if(_iReceivedFilePacket != null)
                        {
                            _iReceivedFilePacket.OnErrorFileTransfer(FileTransferCommand.SOP_Receive, FileTransferCommand.FtErrorUnknown, this, id2, cc, null, null);
                        }
                    }
                    break;
                #endregion
                case TCPSystemCommand.ProgressFileTransfer:
                    #region progress file transfer
                    // An upload chunk is laid out as id, byte count, then that many bytes. Each
                    // chunk is written to fos, refreshes updateTime so the timer does not drop the
                    // transfer, and is acknowledged.
                    ByteBuffer parameter = new ByteBuffer(pkt, 0);
                    long id3 = parameter.GetLong();
                    int receivedCount = parameter.GetInt();
                    FileTransfer fileTransfer2 = null;
                    try
                    {
                        if(!_fileTransfers.ContainsKey(id3))
                        {
                            // It may cause timeout of sending or over transferring of server.
                            throw new Exception();
                        }
                        fileTransfer2 = _fileTransfers[id3];
                        // The acknowledgement buffer is built once per transfer: the id goes at
                        // offset 0, and Current is set to 16 so ToArray always yields 16 bytes.
                        // Each chunk then overwrites the chunk number at offset 8 and the progress
                        // at offset 12.
                        if(fileTransfer2.uploadProgressPacket == null)
                        {
                            fileTransfer2.uploadProgressPacket = new ByteBuffer(16);
                            fileTransfer2.uploadProgressPacket.PutLong(id3);
                            fileTransfer2.uploadProgressPacket.Current = 16;
                        }

                        {
                            byte[] receivedBytes = parameter.GetByteArray(receivedCount);
                            fileTransfer2.fos.Write(receivedBytes, 0, receivedBytes.Length);
                        }

                        fileTransfer2.updateTime = SProc.GetMillis();
                        fileTransfer2.processSize += receivedCount;
                        // For example, with size 1000 and chunks of 300 and 200, processSize is
                        // 500 and progress is 0.5. A size of 0 gives NaN or infinity, because
                        // double division does not throw.
                        double progress = (double)fileTransfer2.processSize / (double)fileTransfer2.size;
                        if(_iReceivedFilePacket != null)
                        {
                            _iReceivedFilePacket.OnProgressFileTransfer(FileTransferCommand.SOP_Receive, this, id3, cc, fileTransfer2.path, fileTransfer2.fileData, progress);
                        }
                        // bulkNo is incremented before being sent, so the first chunk is
                        // acknowledged as 1.
                        fileTransfer2.uploadProgressPacket.PutInt(++fileTransfer2.bulkNo, 8);
                        fileTransfer2.uploadProgressPacket.PutFloat((float)progress, 12);
                        cc.SystemWrite((byte)TCPSystemCommand.UploadProgressFileTransfer, fileTransfer2.uploadProgressPacket.ToArray(), -1, false);
                    }
                    catch(Exception)
                    {
                        ByteBuffer resp = new ByteBuffer(9);
                        // FtErrorUnknown means the id was not found, and FtErrorIO covers any
                        // other failure. The entry stays in the table, so for uploads the timer
                        // removes it once updateTime is old enough.
                        resp.PutByte((byte)(fileTransfer2 == null ? FileTransferCommand.FtErrorUnknown : FileTransferCommand.FtErrorIO));
                        resp.PutLong(id3);
                        cc.SystemWrite((byte)TCPSystemCommand.TransferResult, resp.ToArray(), -1, true);
                        if(_iReceivedFilePacket != null)
                        {
                            if(fileTransfer2 != null)
                            {
                                _iReceivedFilePacket.OnErrorFileTransfer(FileTransferCommand.SOP_Receive, FileTransferCommand.FtErrorIO, this, id3, cc, fileTransfer2.path, fileTransfer2.fileData);
                            }
                            else
                            {
                                _iReceivedFilePacket.OnErrorFileTransfer(FileTransferCommand.SOP_Receive, FileTransferCommand.FtErrorUnknown, this, id3, cc, null, null);
                            }
                        }
                    }
                    break;
                #endregion
                case TCPSystemCommand.UploadProgressFileTransfer:
                    #region get processing information.
                    // This is the client's acknowledgement of a download chunk, carrying the id,
                    // the chunk number and the progress. Storing the number in uploadBulkNo
                    // releases FileSendingThread's wait loop for the next chunk.
                    ByteBuffer parameter2 = new ByteBuffer(pkt, 0);
                    long id4 = parameter2.GetLong();
                    int processedBulkNo = parameter2.GetInt();
                    float progress2 = parameter2.GetFloat();
                    if(!_fileTransfers.TryGetValue(id4, out FileTransfer fileTransfer3)) { break; }   // 終わった転送への遅れた通知
                    fileTransfer3.uploadBulkNo = processedBulkNo;
                    if(_iReceivedFilePacket != null)
                    {
                        _iReceivedFilePacket.OnProgressFileTransfer(FileTransferCommand.SOP_Send, this, id4, cc, fileTransfer3.path, fileTransfer3.fileData, progress2);
                    }
                    break;
                #endregion
                case TCPSystemCommand.CompleteFileTransfer:
                    #region complete file transfer
                    // This marks the end of an upload. An unknown id throws a plain exception out
                    // of OnSystemCommand, and no reply is sent.
                    ByteBuffer parameter3 = new ByteBuffer(pkt, 0);
                    long id5 = parameter3.GetLong();
                    if(!_fileTransfers.ContainsKey(id5))
                    {
                        throw new Exception();
                    }
                    FileTransfer ft = _fileTransfers[id5];
                    try
                    {
                        ft.fos.Close();
                        ProtocolClass r = null;
                        if(_iReceivedFilePacket != null)
                        {
                            // The callback may return a ProtocolClass. If it serializes, it is
                            // appended after the id in the success reply. An SProtocolException
                            // leaves the reply without it.
                            r = _iReceivedFilePacket.OnCompletedFileTransfer(FileTransferCommand.SOP_Receive, this, id5, cc, ft.path, ft.fileData);
                        }

                        parameter3 = new ByteBuffer(128);
                        parameter3.PutByte(FileTransferCommand.FtSucceeded);
                        parameter3.PutLong(id5);
                        if(r != null)
                        {
                            try
                            {
                                byte[] octets = cc.WriteProtocol.ProtocolToBytesNoCompress(r);
                                parameter3.PutByteArray(octets, -1);
                            }
                            catch(SProtocolException)
                            {
                                // object is not a packet object.
                            }
                        }

                        cc.SystemWrite((byte)TCPSystemCommand.TransferResult, parameter3.ToArray());
                    }
                    catch(Exception)
                    {
                        ByteBuffer resp = new ByteBuffer(9);
                        resp.PutByte(FileTransferCommand.FtErrorIO);
                        resp.PutLong(id5);
                        cc.SystemWrite((byte)TCPSystemCommand.TransferResult, resp.ToArray(), -1, true);
                        if(_iReceivedFilePacket != null)
                        {
                            _iReceivedFilePacket.OnErrorFileTransfer(FileTransferCommand.SOP_Receive, FileTransferCommand.FtErrorIO, this, id5, cc, ft.path, ft.fileData);
                        }
                    }

                    // The entry is removed whether the completion succeeded or failed, so later
                    // commands for this id are treated as unknown.
                    _fileTransfers.TryRemove(id5, out _);
                    break;
                #endregion
                case TCPSystemCommand.TransferResult:
                    #region transfer result
                    // This is a result sent by the client, made of an error code and an id. A
                    // success code needs no action here, because completion arrives through other
                    // commands.
                    FileTransfer f5 = null;
                    int errorCode2 = 0;
                    long id6 = 0;
                    ByteBuffer parameter4 = new ByteBuffer(pkt, 0);
                    errorCode2 = parameter4.GetByte();
                    id6 = parameter4.GetLong();
                    if(_fileTransfers.ContainsKey(id6))
                    {
                        f5 = _fileTransfers[id6];
                    }

                    if(errorCode2 != FileTransferCommand.FtSucceeded)
                    {
                        if(_iReceivedFilePacket != null)
                        {
                            if(f5 != null)
                            {
                                _iReceivedFilePacket.OnErrorFileTransfer(f5.operation, errorCode2, this, id6, cc, f5.path, f5.fileData);
                            }
                            else
                            {
                                // When the id is unknown, the callback receives -1 as the
                                // operation and null path and file data.
                                _iReceivedFilePacket.OnErrorFileTransfer(-1, errorCode2, this, id6, cc, null, null);
                            }
                        }

                        if(f5 != null)
                        {
                            // error
                            try
                            {
                                if(f5.fis != null) { f5.fis.Close(); }
                                if(f5.fos != null) { f5.fos.Close(); }
                            }
                            catch(IOException) { }
                            // Removing a download's entry stops its FileSendingThread: its wait
                            // loop checks the table and returns. An upload's entry stays until
                            // CompleteFileTransfer or the timeout timer removes it.
                            if(f5.operation != FileTransferCommand.SOP_Receive)
                            {
                                _fileTransfers.TryRemove(id6, out _);
                            }
                        }
                    }
                    break;
                #endregion
            }
        }
        #endregion


        /// <summary>
        /// Occurs on timeout trasfer
        /// </summary>
        private void TransferTimeoutTimer(object sender, ElapsedEventArgs e)
        {
            // Only uploads time out here, once no chunk has arrived for longer than
            // FileTransferTimeout since updateTime. Downloads end inside their sending thread. The
            // callback is told and the stream is closed, but nothing is sent to the client. The
            // ids are collected first and removed after the scan.
            List<long> ids = new List<long>();
            foreach(KeyValuePair<long, FileTransfer> pair in _fileTransfers)
            {
                FileTransfer fileTransfer = pair.Value;
                if(fileTransfer.operation == FileTransferCommand.SOP_Receive && SProc.GetMillis() - fileTransfer.updateTime > FileTransferCommand.FileTransferTimeout)
                {
                    if(_iReceivedFilePacket != null)
                    {
                        _iReceivedFilePacket.OnTimeoutReceivingFile(this, pair.Key, fileTransfer.clientConnection, fileTransfer.path, fileTransfer.fileData);
                    }
                    try
                    {
                        if(fileTransfer.fos != null) { fileTransfer.fos.Close(); }
                    }
                    catch(IOException) { }
                    ids.Add(pair.Key);
                }
            }

            foreach(long removedId in ids)
            {
                _fileTransfers.TryRemove(removedId, out _);
            }
        }

        #region inner class
        /// <summary>
        /// Holds the state of one transfer, read and written through public fields by the request
        /// handler, the timeout timer and the sending thread. An upload uses fos, processSize,
        /// bulkNo and uploadProgressPacket. A download uses fis, bulkNo (chunks sent), uploadBulkNo
        /// (chunks acknowledged) and fileSendingThread.
        /// </summary>
        public class FileTransfer
        {
            /// <summary>
            /// Operation mode
            /// </summary>
            public int operation;

            /// <summary>
            /// a path file
            /// </summary>
            public string path;

            /// <summary>
            /// Input stream of a file
            /// </summary>
            public Stream fis;

            /// <summary>
            /// Output stream of a file
            /// </summary>
            public Stream fos;

            /// <summary>
            /// The size of a file
            /// </summary>
            public long size;

            /// <summary>
            /// number of processed bytes
            /// </summary>
            public long processSize;

            /// <summary>
            /// update time
            /// </summary>
            public long updateTime;

            /// <summary>
            /// Number of uploaded a bulk
            /// </summary>
            public int bulkNo;

            /// <summary>
            /// Number of bulk which the client send to the server.
            /// </summary>
            public int uploadBulkNo;

            /// <summary>
            /// Thread for sending packet
            /// </summary>
            public FileSendingThread fileSendingThread;

            /// <summary>
            /// file additional information
            /// </summary>
            public PSystemFileData fileData;

            /// <summary>
            /// a client connection instance
            /// </summary>
            public ClientConnection clientConnection;

            /// <summary>
            /// Buffer for progress packet
            /// </summary>
            public ByteBuffer uploadProgressPacket;

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="operation">operation mode</param>
            /// <param name="path">file path</param>
            /// <param name="fileData">file additional information</param>
            /// <param name="cc">client connection instance</param>
            public FileTransfer(int operation, string path, PSystemFileData fileData, ClientConnection cc)
            {
                this.operation = operation;
                this.path = path;
                this.fileData = fileData;
                clientConnection = cc;
                // Stamping the time at creation means an upload that never sends a chunk still
                // times out after FileTransferTimeout.
                updateTime = SProc.GetMillis();
            }
        }

        /// <summary>
        /// Streams one download as a stop-and-wait sequence. For example, bulkNo and uploadBulkNo
        /// both start at 0. After chunk 1 is sent, the loop waits while 0 &gt;= 0 until the client
        /// acknowledges 1, then bulkNo becomes 1. Chunk 2 then waits until the acknowledgement
        /// reaches 2. Only one chunk is ever unacknowledged.
        /// </summary>
        public class FileSendingThread
        {
            private AESFileTransferProtocolServer _parent;
            private ClientConnection _clientConnection;
            private long _id;
            private FileTransfer _fileTransfer;
            private byte[] _buffer;

            public FileSendingThread(AESFileTransferProtocolServer parent, FileTransfer fileTransfer, ClientConnection cc, long id)
            {
                _parent = parent;
                _fileTransfer = fileTransfer;
                _clientConnection = cc;
                _id = id;

                // Each message is laid out as 8 bytes of id, 4 bytes of count, then up to
                // _fileBulkSize bytes of file data. Hence the 12 extra bytes.
                _buffer = new byte[12 + _parent._fileBulkSize];
                // The thread starts as soon as the object is built. It is a foreground thread,
                // since Thread defaults to that.
                Thread t = new Thread(Run);
                t.Start();
            }

            public void Run()
            {
                try
                {
                    // The id never changes, so it is copied once. Only the count at offset 8 is
                    // rewritten per chunk, in BitConverter's native byte order.
                    Buffer.BlockCopy(BitConverter.GetBytes(_id), 0, _buffer, 0, 8);
                    int count;
                    while((count = _fileTransfer.fis.Read(_buffer, 12, _parent._fileBulkSize)) > 0)
                    {
                        Buffer.BlockCopy(BitConverter.GetBytes(count), 0, _buffer, 8, 4);
                        // Only count + 12 bytes are sent, so a short final chunk carries no stale
                        // data from the previous read.
                        _clientConnection.SystemWrite((byte)TCPSystemCommand.ProgressFileTransfer, _buffer, count + 8 + 4);

                        while(_fileTransfer.bulkNo >= _fileTransfer.uploadBulkNo)
                        {
                            // 転送がエラーで取り除かれたか、接続が切れたら送るのをやめる
                            if(!_parent._fileTransfers.ContainsKey(_id)) { return; }
                            // If looking up the server's connection by this client's IP returns a
                            // different object, the client is treated as gone. The IOException
                            // sends the error path. Otherwise the loop polls every millisecond.
                            if(_parent.GetClientConnection(_clientConnection.IP) != _clientConnection) { throw new IOException("Connection closed."); }
                            Thread.Sleep(1);
                        }
                        ++_fileTransfer.bulkNo;
                    }

                    // send successed code.
                    ProtocolClass r = null;
                    // This is reached when Read returns 0. An empty file skips the loop and
                    // completes at once.
                    if(_parent._iReceivedFilePacket != null)
                    {
                        r = _parent._iReceivedFilePacket.OnCompletedFileTransfer(FileTransferCommand.SOP_Send, _parent, _id, _clientConnection, _fileTransfer.path, _fileTransfer.fileData);
                    }

                    ByteBuffer bb = new ByteBuffer(128);
                    bb.PutLong(_id);
                    if(r != null)
                    {
                        try
                        {
                            byte[] octets = _clientConnection.WriteProtocol.ProtocolToBytesNoCompress(r);
                            bb.PutByteArray(octets, -1);
                        }
                        catch(SProtocolException)
                        {
                            // object is not a packet object.
                        }
                    }

                    // The completion message is the id plus the optional callback packet,
                    // serialized the same way as in the upload completion reply.
                    _clientConnection.SystemWrite((byte)TCPSystemCommand.CompleteFileTransfer, bb.ToArray());
                }
                catch(Exception e) when(e is IOException || e is ObjectDisposedException)
                {
                    ByteBuffer bb = new ByteBuffer(9);
                    bb.PutByte(FileTransferCommand.FtErrorIO);
                    bb.PutLong(_id);
                    _clientConnection.SystemWrite((byte)TCPSystemCommand.TransferResult, bb.ToArray(), -1, true);

                    if(_parent._iReceivedFilePacket != null)
                    {
                        _parent._iReceivedFilePacket.OnErrorFileTransfer(FileTransferCommand.SOP_Send, FileTransferCommand.FtErrorIO, _parent, _id, _clientConnection, _fileTransfer.path, _fileTransfer.fileData);
                    }
                }
                finally
                {
                    // The finally block runs on every exit, including the early return after the
                    // entry was removed elsewhere. It always removes the entry and closes the
                    // stream, and closing an already closed FileStream has no effect.
                    _parent._fileTransfers.TryRemove(_id, out _);
                    try
                    {
                        _fileTransfer.fis.Close();
                    }
                    catch(IOException e)
                    {
                        Console.Error.WriteLine(e.Message);
                        Console.Error.WriteLine(e.StackTrace);
                    }
                }
            }
        }
        #endregion
    }
}
