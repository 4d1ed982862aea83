/*
 * Runs file uploads, downloads and deletes over the encrypted protocol client by exchanging system
 * commands with the server, keeping one FileTransfer per random 64-bit id in a concurrent
 * dictionary. A request method sends StartFileTransfer, and the server's TransferResult then
 * either opens the download or starts a SendingFileThread that sends the upload in bulks, waiting
 * for an acknowledgement after each bulk. Downloads arrive as ProgressFileTransfer bulks, each
 * acknowledged back to the server, and end with CompleteFileTransfer. Large files and directories
 * travel zipped through a temp file, and a repeating timer drops downloads that stop receiving
 * data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Threading;
using cssys;
using CsCPOH;
using CsSCPOH;
using System.Diagnostics;

namespace TCPServerClient
{
    /// <summary>
    /// Adds file transfer to AESProtocolClient; the constructor starts the timeout timer at once,
    /// so it runs from construction whether or not any transfer exists.
    /// </summary>
    public class AESFileTransferProtocolClient : AESProtocolClient
    {
        /// <summary>
        /// Default for CompressedFileSizeThreshold, taken from the shared transfer definitions.
        /// </summary>
        public const long DEFAULT_COMPRESS_FILESIZE_THRESHOLD = TCPFileTransferDefines.DefaultCompressFilesizeThreshold;

        /// <summary>
        /// Receives the start, progress, completion, error and timeout callbacks; every call site
        /// checks it for null, so transfers still run when it is unset, just without notification.
        /// </summary>
        protected IReceivedFilePacketClient _iReceivedFilePacket;

        /// <summary>
        /// Live transfers keyed by the random id sent to the server. Request methods add entries,
        /// and the command handler, sending threads and timer thread remove them, hence the
        /// concurrent dictionary. A sending thread stops once its id disappears.
        /// </summary>
        protected ConcurrentDictionary<long, FileTransfer> _fileTransfers = new ConcurrentDictionary<long, FileTransfer>();
        /// <summary>
        /// Shared id generator; each use is wrapped in lock (_random) because the request methods
        /// may be called from several threads.
        /// </summary>
        private SRandom _random = new SRandom();
        /// <summary>
        /// Extensions whose uploads are never compressed; the HashSet uses the default ordinal,
        /// case-sensitive comparer, so only an identical file.Extension value matches.
        /// </summary>
        private HashSet<String> _nonCompressedExtensions = new HashSet<String>();
        private long _compressFileSizeThreshold = DEFAULT_COMPRESS_FILESIZE_THRESHOLD;
        /// <summary>
        /// Bytes read from the file per upload bulk; each SendingFileThread sizes its buffer as 12
        /// header bytes plus this value when it is created.
        /// </summary>
        private int _fileBulkSize = BasicDefinitions.DefaultMaxReceiveBufferSize - TCPFileTransferDefines.FileBulkSizeSubtractValueFromReceiveBufferSize;
        /// <summary>
        /// Fires every 9000 ms with AutoReset on a thread-pool thread to run TransferTimeoutTimer.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Starting fileAttributesAddition for uploads; directories and compressed files force it
        /// to true regardless.
        /// </summary>
        private Boolean _defaultFileAttributesAddition;
        /// <summary>
        /// When true, no file is compressed because of its size, though directories still are.
        /// </summary>
        private Boolean _isAllUploadFileNoCompress;

        /// <summary>
        /// Starts the timeout timer and seeds the built-in set of media and archive extensions;
        /// AddNonCompressedFileExtensions only adds to this set.
        /// </summary>
        public AESFileTransferProtocolClient(int port = DefaultPort)
            : base(port)
        {
            _timer = new System.Timers.Timer(9000);
            _timer.Elapsed += TransferTimeoutTimer;
            _timer.AutoReset = true;
            _timer.Enabled = true;
            _nonCompressedExtensions.Add("jpeg");
            _nonCompressedExtensions.Add("jpg");
            _nonCompressedExtensions.Add("png");
            _nonCompressedExtensions.Add("gif");
            _nonCompressedExtensions.Add("bmp");
            _nonCompressedExtensions.Add("zip");
            _nonCompressedExtensions.Add("gz");
            _nonCompressedExtensions.Add("mp3");
            _nonCompressedExtensions.Add("m4a");
            _nonCompressedExtensions.Add("ogg");
            _nonCompressedExtensions.Add("mp4");
            _nonCompressedExtensions.Add("h264");
        }

        public IReceivedFilePacketClient ReceivedFilePacket
        {
            get { return _iReceivedFilePacket; }
            set { _iReceivedFilePacket = value; }
        }
        public Boolean IsAllUploadFileNoCompress
        {
            get { return _isAllUploadFileNoCompress; }
            set { _isAllUploadFileNoCompress = value; }
        }

        /// <summary>
        /// Upload bulk size in bytes; it fixes the buffer length of each sending thread at the
        /// moment that thread is created.
        /// </summary>
        public int BulkBufferSize
        {
            get { return _fileBulkSize; }
            set { _fileBulkSize = value; }
        }
        /// <summary>
        /// Uploads of at least this many bytes are compressed unless compression is switched off or
        /// the extension is excluded.
        /// </summary>
        public long CompressedFileSizeThreshold
        {
            get { return _compressFileSizeThreshold; }
            set { _compressFileSizeThreshold = value; }
        }
        /// <summary>
        /// Adds to the built-in set rather than replacing it; duplicates are ignored by the
        /// HashSet, and a null array throws in the foreach.
        /// </summary>
        public void AddNonCompressedFileExtensions(String[] fileExtensions)
        {
            foreach (String extension in fileExtensions)
            {
                _nonCompressedExtensions.Add(extension);
            }
        }
        /// <summary>
        /// Returns the live set, so callers can also add or remove entries on it directly.
        /// </summary>
        public HashSet<String> NonCompressedFileExtensions
        {
            get { return _nonCompressedExtensions; }
        }
        public Boolean FileAttributesAddtion
        {
            get { return _defaultFileAttributesAddition; }
            set { _defaultFileAttributesAddition = value; }
        }

        /// <summary>
        /// The casts select the byte[] overload; a bare null pair would be ambiguous between the
        /// SPacketClass, APacket and PSystemFileData overloads.
        /// </summary>
        public Boolean SendFile(String path, String toPath)
        {
            return SendFile(path, toPath, (PSystemFileData)null, (byte[])null);
        }
        /// <summary>
        /// Serializes the packet uncompressed with _wsprotocol and sends the bytes after the file
        /// metadata in the start request.
        /// </summary>
        public Boolean SendFile(String path, String toPath, SPacketClass sendPacket, PSystemFileData fileData = null)
        {
            _wsprotocol.SerializeOpenNoCompress();
            _wsprotocol.WritePacket(sendPacket);
            byte[] buffer = _wsprotocol.Close();
            return SendFile(path, toPath, fileData, buffer);
        }
        /// <summary>
        /// Same as the SPacketClass overload but through _wprotocol; a serialization failure
        /// reaches the caller as ArgumentException.
        /// </summary>
        public Boolean SendFile(String path, String toPath, APacket sendPacket, PSystemFileData fileData = null)
        {
            try
            {
                byte[] buffer = _wprotocol.ProtocolToBytesNoCompress(sendPacket);
                return SendFile(path, toPath, fileData, buffer);
            }
            catch (SProtocolException)
            {
                throw new ArgumentException("Failed to serealize packet.");
            }
        }
        /// <summary>
        /// Starts an upload: the source is checked and opened, or marked for compression, right
        /// away, but no file data is sent until the server answers TransferResult with
        /// FtStartCommandSucceeded. Returns false only when the source is missing or cannot be
        /// opened; true means the request was sent, and success or failure arrives later through
        /// the callbacks.
        /// </summary>
        public Boolean SendFile(String path, String toPath, PSystemFileData fileData = null, byte[] sendPacket = null)
        {
            FileTransfer transfer = this.CreateFileTransfer((int)FTP_OPER.UPLOAD, path, fileData);
            if (transfer == null)
            {
                return false;
            }
            // Picks up the instance CreateFileTransfer stored, which is a fresh one when the
            // caller passed null.
            fileData = transfer.fileData;
            // Start packet layout: operation byte, destination path, id, length-prefixed file
            // metadata, then a length-prefixed optional packet where a length of 0 means none.
            ByteBuffer buffer = new ByteBuffer(512);
            buffer.PutByte((byte)transfer.operation);
            buffer.PutString(toPath);

            long id;
            lock (_random)
            {
                id = _random.NextLong();
            }

            buffer.PutLong(id);
            byte[] datapacket = fileData.ToBytes();
            buffer.PutInt(datapacket.Length);
            buffer.PutByteArray(datapacket, datapacket.Length);

            if (sendPacket == null)
            {
                buffer.PutInt(0);
            }
            else
            {
                buffer.PutInt(sendPacket.Length);
                buffer.PutByteArray(sendPacket, sendPacket.Length);
            }

            // Registered before the write so that a server reply arriving immediately can find the
            // transfer.
            _fileTransfers.TryAdd(id, transfer);
            SystemWrite((byte)TCPSystemCommand.StartFileTransfer, buffer.ToArray());

            return true;
        }
        /// <summary>
        /// Starts a download into path; the destination is opened now, and the server's start
        /// result later supplies the real size and compression flag. The packet matches the upload
        /// one without the trailing packet field.
        /// </summary>
        public Boolean ReceiveFile(String serverPath, String path, PSystemFileData fileData = null)
        {
            FileTransfer transfer = CreateFileTransfer((int)FTP_OPER.DOWNLOAD, path, fileData);
            if (transfer == null)
            {
                return false;
            }
            fileData = transfer.fileData;
            ByteBuffer buffer = new ByteBuffer(512);
            buffer.PutByte((byte)transfer.operation);
            buffer.PutString(serverPath);
            long id;
            lock (_random)
            {
                id = _random.NextLong();
            }
            buffer.PutLong(id);
            byte[] datapacket = fileData.ToBytes();
            buffer.PutInt(datapacket.Length);
            buffer.PutByteArray(datapacket, datapacket.Length);
            _fileTransfers.TryAdd(id, transfer);
            SystemWrite((byte)TCPSystemCommand.StartFileTransfer, buffer.ToArray());
            return true;
        }
        /// <summary>
        /// Sends a delete request for serverPath; no local file is touched, and the outcome arrives
        /// only through TransferResult.
        /// </summary>
        public void DeleteFile(String serverPath, PSystemFileData fileData = null)
        {
            FileTransfer transfer = CreateFileTransfer((int)FTP_OPER.DELETE, serverPath, fileData);
            fileData = transfer.fileData;
            ByteBuffer buffer = new ByteBuffer(512);
            buffer.PutByte((byte)transfer.operation);
            buffer.PutString(serverPath);
            long id;
            lock (_random)
            {
                id = _random.NextLong();
            }
            buffer.PutLong(id);
            byte[] datapacket = fileData.ToBytes();
            buffer.PutInt(datapacket.Length);
            buffer.PutByteArray(datapacket, datapacket.Length);
            _fileTransfers.TryAdd(id, transfer);
            SystemWrite((byte)TCPSystemCommand.StartFileTransfer, buffer.ToArray());
        }
        
        /// <summary>
        /// Builds the per-transfer state and returns null when an upload source is missing or
        /// cannot be opened, a download destination cannot be opened, or the operation is unknown.
        /// For uploads it also decides compression: directories always, other files only when
        /// compression is not switched off, the size reaches the threshold and the extension is not
        /// excluded. Example with the threshold set to 1000: a 1500-byte txt file is compressed,
        /// while a 1500-byte png or a 900-byte txt is sent as is.
        /// </summary>
        private FileTransfer CreateFileTransfer(int operation, String path, PSystemFileData fileData)
        {
            if (fileData == null)
            {
                fileData = new PSystemFileData();
            }
            FileTransfer transfer = new FileTransfer(operation, path, fileData);
            switch (operation)
            {
                case (int)FTP_OPER.UPLOAD:
                    SPath file = new SPath(path);
                    if (!file.IsExists)
                    {
                        return null;
                    }
                    // 付加属性を最初に設定しておく
                    transfer.fileData.fileAttributesAddition = _defaultFileAttributesAddition;

                    // originalSize keeps the on-disk size; for compressed uploads the sending
                    // thread later overwrites size and transfer.size with the zipped size.
                    transfer.size = file.Size;
                    fileData.originalSize = transfer.size;
                    fileData.size = transfer.size;
                    if (file.IsDirectory)
                    {
                        fileData.isDir = true;
                        fileData.isCompressed = true;
                        fileData.fileAttributesAddition = true;	// ディレクトリの場合は属性が必要
                    }
                    else if (!this._isAllUploadFileNoCompress && transfer.size >= _compressFileSizeThreshold && !(_nonCompressedExtensions.Contains(file.Extension)))
                    {
                        fileData.isCompressed = true;
                        fileData.fileAttributesAddition = true;
                    }
                    // Compressed uploads open their stream later, on the zipped temp file inside
                    // SendingFileThread.
                    if (!(fileData.isCompressed))
                    {
                        try
                        {
                            transfer.fis = new FileStream((string)file, FileMode.Open, FileAccess.Read);
                        }
                        catch (FileNotFoundException)
                        {
                            return null;
                        }
                    }
                    break;
                case (int)FTP_OPER.DOWNLOAD:
                    try
                    {
                        // OpenOrCreate keeps any existing content; CompleteFileTransfer truncates
                        // the file at the last write position so old trailing bytes are dropped.
                        transfer.fos = new FileStream(path, FileMode.OpenOrCreate);
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                    break;
                case (int)FTP_OPER.DELETE:
                    break;
                default:
                    return null;
            }
            return transfer;
        }
        /// <summary>
        /// Handles file-transfer system commands after the base class has seen them: start and
        /// final results, incoming download bulks, upload acknowledgements and download completion.
        /// Shares _fileTransfers and the FileTransfer fields with the sending threads and the
        /// timer.
        /// </summary>
        protected override void OnSystemCommand(byte command, byte[] pkt)
        {
            base.OnSystemCommand(command, pkt);
            TCPSystemCommand cmd = (TCPSystemCommand)command;
            switch (cmd)
            {
                case TCPSystemCommand.TransferResult:
                    {
                        // ファイル転送結果要求
                        FileTransfer transfer = null;
                        // TransferResult carries a status byte and the id; a start success for a
                        // download also carries the server's file metadata, and a final success
                        // may carry a serialized return protocol.
                        int status = 0;

                        ByteBuffer buffer = new ByteBuffer(pkt);
                        status = buffer.GetByte();
                        long key = buffer.GetLong();
                        // An unknown id still has its error reported below, with operation -1 and
                        // null path and metadata.
                        if (_fileTransfers.ContainsKey(key))
                        {
                            transfer = _fileTransfers[key];
                        }
                        if (status == FileTransferCommand.FtStartCommandSucceeded)
                        {
                            if (transfer != null)
                            {
                                // サーバーでの作成が完了したので転送を開始する
                                if (transfer.operation == (int)FTP_OPER.DOWNLOAD)
                                {
                                    // ダウンロードの場合は、ここでファイル受信のファイルハンドラを開く
                                    int size = buffer.GetInt();
                                    // The server's metadata replaces the local one, so size and
                                    // isCompressed describe what will actually arrive and progress
                                    // is measured against the server's size.
                                    PSystemFileData fileData = new PSystemFileData();
                                    fileData.FromBytes(buffer.GetByteArray(size));
                                    transfer.size = fileData.size;
                                    transfer.fileData = fileData;
                                    if (fileData.isCompressed)
                                    {
                                        // 解凍前のデータをとっておく部屋を作る
                                        SPath tmpPath = SPath.FromTempBase("TCPClient/" + new SPath(transfer.path).Name);
                                        // Compressed data goes to a temp file named after the
                                        // destination and is unzipped into path on completion, so
                                        // the stream already open on path is closed first.
                                        transfer.tmpPath = (string)tmpPath;
                                        Directory.CreateDirectory(tmpPath.Directory);
                                        // 閉じる
                                        try { transfer.fos.Close(); }
                                        catch (IOException) { }
                                        // 一時ファイルから転送
                                        try
                                        {
                                            transfer.fos = new FileStream(tmpPath.SlashedFullPath, FileMode.Create);
                                        }
                                        catch (IOException)
                                        {
                                            // 受信ファイルのオープンに失敗し、転送を終了する
                                            if (transfer != null && _iReceivedFilePacket != null)
                                            {
                                                _iReceivedFilePacket.OnErrorFileTransfer(transfer.operation, status,
                                                    "Failed to create file '" + (string)tmpPath + "'", this,
                                                    key, transfer.path, transfer.fileData);
                                            }
                                            // Removed here, before any start callback, so later
                                            // bulks and the timer find nothing for this id.
                                            _fileTransfers.TryRemove(key, out transfer);
                                            return;
                                        }
                                    }
                                }
                                if (_iReceivedFilePacket != null)
                                {
                                    _iReceivedFilePacket.OnStartFileTransfer(transfer.operation, this, key, transfer.path, transfer.fileData);
                                }
                                // Upload data flows only from this point, because the sending
                                // thread starts inside its constructor; delete transfers take no
                                // action and stay registered until their final result.
                                if (transfer.operation == (int)FTP_OPER.UPLOAD)
                                {
                                    // アップロードの場合はここで、ファイルの送信を行う
                                    transfer.sendingFileThreadThread = new SendingFileThread(this, transfer, key);
                                }
                            }
                            // A start success never falls through to the final-result branches.
                            return;
                        }
                        // エラー
                        else if (status != FileTransferCommand.FtSucceeded)
                        {
                            // Maps the status code to a prefix of the error text; codes not listed
                            // get a generic prefix.
                            String message = "";
                            switch (status)
                            {
                                case FileTransferCommand.FtErrorIO:
                                    message = "'IO' ";
                                    break;
                                case FileTransferCommand.FtErrorFileNotFound:
                                    message = "'File not found' ";
                                    break;
                                case FileTransferCommand.FtErrorFileExistAlready:
                                    message = "'File is already exist' ";
                                    break;
                                case FileTransferCommand.FtErrorAliasNotFound:
                                    message = "'Aleas not found' ";
                                    break;
                                case FileTransferCommand.FtErrorPacket:
                                    message = "'Error packet' ";
                                    break;
                                case FileTransferCommand.FtErrorUnknown:
                                    message = "'Error unknown' ";
                                    break;
                                default:
                                    message = "'Unknown error code' ";
                                    break;
                            }
                            message += "Error has been occured with file transfer (" + key + ").";
                            if (_iReceivedFilePacket != null)
                            {
                                if (transfer != null)
                                {
                                    _iReceivedFilePacket.OnErrorFileTransfer(transfer.operation, status, message, this, key, transfer.path, transfer.fileData);
                                }
                                else
                                {
                                    _iReceivedFilePacket.OnErrorFileTransfer(-1, status, message, this, key, null, null);
                                }
                            }

                            if (transfer != null)
                            {
                                try
                                {
                                    if (transfer.fis != null)
                                    {
                                        transfer.fis.Close();
                                    }
                                    if (transfer.fos != null)
                                    {
                                        transfer.fos.Close();
                                    }
                                }
                                catch (IOException) { }
                                // Failed delete entries are kept; only upload and download entries
                                // are removed here.
                                if (transfer.operation != (int)FTP_OPER.DELETE)
                                {
                                    _fileTransfers.TryRemove(key, out transfer);
                                }
                            }
                        }
                        // 完了
                        else
                        {
                            IProtocolBase rPacket = null;
                            // Bytes left after the id form the optional return protocol; a parse
                            // failure leaves rPacket null instead of failing the completion.
                            if (buffer.Size > buffer.Current)
                            {
                                try
                                {
                                    rPacket = _wprotocol.BytesToProtocol(buffer.GetByteArray(-1));
                                }
                                catch (SProtocolException)
                                {

                                }
                            }
                            if (_iReceivedFilePacket != null && transfer != null)
                            {
                                // Every final success for a known id is reported here, and the
                                // entry is removed right after.
                                _iReceivedFilePacket.OnCompletedFileTransfer((int)FTP_OPER.UPLOAD, this, key, transfer.path, transfer.fileData, rPacket);
                            }
                            _fileTransfers.TryRemove(key, out transfer);
                        }
                        break;
                    }
                case TCPSystemCommand.ProgressFileTransfer:
                    {
                        // ダウンロードファイルの受信(キーはバイトバッファ)
                        ByteBuffer buf = new ByteBuffer(pkt);
                        // Download bulk layout: id, int length, then that many data bytes; each
                        // accepted bulk is written, reported and acknowledged.
                        long key = buf.GetLong();
                        int len = buf.GetInt();
                        FileTransfer transfer = null;
                        if (_fileTransfers.ContainsKey(key))
                        {
                            transfer = _fileTransfers[key];
                            // サーバー送信用の準備
                            if (transfer.uploadProgressPacket == null)
                            {
                                // Built once per transfer: the id at the start, then the bulk
                                // number and progress rewritten in place for each bulk, 16 bytes
                                // in all.
                                transfer.uploadProgressPacket = new ByteBuffer(16);
                                transfer.uploadProgressPacket.PutLong(key);
                                transfer.uploadProgressPacket.Current = 16;
                            }
                        }
                        try
                        {
                            if (transfer != null)
                            {
                                byte[] data = buf.GetByteArray(len);
                                transfer.fos.Write(data, 0, data.Length);
                                // Each bulk refreshes updateTime, which is what keeps the timer
                                // from dropping an active download.
                                transfer.updateTime = SProc.GetMillis();
                                // processSizeに描いてあるレンジスと、送信されてきたレンジスは同じです
                                transfer.processSize += len;
                                // Example: a size of 5000 after three 1000-byte bulks gives
                                // processSize 3000 and progress 0.6; the callback is skipped while
                                // size is 0.
                                double progress = ((double)transfer.processSize / (double)transfer.size);
                                if (_iReceivedFilePacket != null && transfer.size > 0)
                                {
                                    _iReceivedFilePacket.OnProgressFileTransfer((int)FTP_OPER.DOWNLOAD, this, key, transfer.path, transfer.fileData, progress);
                                }
                                // サーバーへ送信する
                                transfer.uploadProgressPacket.PutInt(++transfer.bulkNo, 8);
                                transfer.uploadProgressPacket.PutFloat((float)progress, 12);
                                // The acknowledgement numbers bulks from 1, the same counting that
                                // SendingFileThread waits on through uploadBulkNo when this client
                                // uploads.
                                SystemWrite((byte)TCPSystemCommand.UploadProgressFileTransfer, transfer.uploadProgressPacket.ToArray(), -1, false);
                            }
                            else
                            {
                                throw new Exception();
                            }
                        }
                        catch (Exception)
                        {
                            // An unknown id or any write failure is reported to the server as
                            // FtErrorIO with the id and to the error callback; the entry itself
                            // stays until the timer sees no further activity.
                            ByteBuffer gb = new ByteBuffer(9);
                            gb.PutByte(FileTransferCommand.FtErrorIO);
                            gb.PutLong(key);
                            this.SystemWrite((byte)TCPSystemCommand.TransferResult, gb.ToArray());
                            if (_iReceivedFilePacket != null)
                            {
                                _iReceivedFilePacket.OnErrorFileTransfer((int)FTP_OPER.DOWNLOAD, FileTransferCommand.FtErrorIO,
                                    "'IO' Error has been occured with file transfer (" + key + ").", this, key, transfer?.path, transfer?.fileData);
                            }
                        }
                        break;
                    }
                case TCPSystemCommand.UploadProgressFileTransfer:
                    {
                        ByteBuffer bb = new ByteBuffer(pkt);
                        // Server acknowledgement of an upload bulk: id, bulk number, progress.
                        // Storing uploadBulkNo is what releases the sending thread's wait for the
                        // next bulk.
                        long key = bb.GetLong();
                        int uploadBulkNo = bb.GetInt();
                        float process = bb.GetFloat();
                        if (!_fileTransfers.TryGetValue(key, out FileTransfer transfer)) break;  // 取り除かれた転送への遅れた通知
                        transfer.uploadBulkNo = uploadBulkNo;
                        if (_iReceivedFilePacket != null)
                        {
                            _iReceivedFilePacket.OnProgressFileTransfer((int)FTP_OPER.UPLOAD, this, key, transfer.path, transfer.fileData, process);
                        }
                        break;
                    }
                case TCPSystemCommand.CompleteFileTransfer:
                    {
                        ByteBuffer buf = new ByteBuffer(pkt);
                        // Ends a download: trims the destination, unzips compressed data from the
                        // temp file into path, parses an optional return protocol from the
                        // remaining bytes, then reports and removes the transfer.
                        long key = buf.GetLong();
                        FileTransfer transfer = null;
                        if (_fileTransfers.ContainsKey(key))
                        {
                            transfer = _fileTransfers[key];
                        }
                        try
                        {
                            if (transfer != null)
                            {
                                PSystemFileData fileData = transfer.fileData;
                                transfer.fos.SetLength(transfer.fos.Position);  // 前からあったファイルの残りを切り捨てる
                                transfer.fos.Close();
                                if (fileData.isCompressed)
                                {
                                    // A false result from Do is raised as IOException so the
                                    // shared catch reports it and removes the transfer.
                                    if (!new SZip(transfer.tmpPath, transfer.path, !fileData.isDir, false).Do())
                                    {
                                        throw new IOException("Unable to decompress file.");
                                    }
                                    // 解凍前ファイルを削除
                                    FileUtil.Delete(transfer.tmpPath);
                                }
                                IProtocolBase rPacket = null;
                                if (buf.Size > buf.Current)
                                {
                                    // 返却プロトコルがある場合は組み立てる
                                    try
                                    {
                                        rPacket = _wprotocol.BytesToProtocol(buf.GetByteArray(-1));
                                    }
                                    catch (SProtocolException) { }
                                }
                                if (_iReceivedFilePacket != null)
                                {
                                    _iReceivedFilePacket.OnCompletedFileTransfer((int)FTP_OPER.DOWNLOAD, this, key, transfer.path, transfer.fileData, rPacket);
                                }
                                _fileTransfers.TryRemove(key, out transfer);
                            }
                            else
                            {
                                throw new Exception();
                            }
                        }
                        catch (Exception)
                        {
                            // Any failure here, including an unknown id, sends FtErrorIO with the
                            // id to the server, calls the error callback and removes the entry.
                            ByteBuffer gb = new ByteBuffer(9);
                            gb.PutByte(FileTransferCommand.FtErrorIO);
                            gb.PutLong(key);
                            this.SystemWrite((byte)TCPSystemCommand.TransferResult, gb.ToArray());
                            if (_iReceivedFilePacket != null)
                            {
                                _iReceivedFilePacket.OnErrorFileTransfer((int)FTP_OPER.DOWNLOAD, FileTransferCommand.FtErrorIO,
                                    "'IO' Error has been occured with file transfer (" + key + ").", this, key, transfer?.path, transfer?.fileData);
                            }
                            _fileTransfers.TryRemove(key, out transfer);
                        }
                        break;
                    }

                default:
                    break;
            }
        }
        /// <summary>
        /// Runs on the timer thread every 9000 ms. Only downloads are timed out, measured from
        /// updateTime, which is set when the transfer is created and on each received bulk, so a
        /// download still waiting for its start result ages too. Example with a timeout of T ms: a
        /// download whose last bulk came T + 1 ms ago is reported, closed and dropped.
        /// </summary>
        public void TransferTimeoutTimer(System.Object sender, ElapsedEventArgs e)
        {
            // Keys are collected during the scan and removed only after it.
            List<long> list = new List<long>();
            foreach (KeyValuePair<long, FileTransfer> entry in _fileTransfers)
            {
                FileTransfer transfer = entry.Value;
                if (transfer.operation == (int)FTP_OPER.DOWNLOAD
                    && (SProc.GetMillis() - transfer.updateTime) > FileTransferCommand.FileTransferTimeout)
                {
                    if (_iReceivedFilePacket != null)
                    {
                        _iReceivedFilePacket.OnTimeoutReceivingFile(this, entry.Key, transfer.path, transfer.fileData);
                    }
                    if (transfer.fos != null)
                    {
                        try
                        {
                            transfer.fos.Close();
                        }
                        catch (IOException) { }
                    }
                    list.Add(entry.Key);
                }
            }
            foreach (long k in list)
            {
                _fileTransfers.TryRemove(k, out _);
            }
        }
        /// <summary>
        /// Mutable per-transfer state shared by the request methods, the command handler, the timer
        /// and at most one SendingFileThread.
        /// </summary>
        public class FileTransfer
        {
            /// <summary>
            /// An FTP_OPER value cast to int.
            /// </summary>
            public int operation;
            /// <summary>
            /// Local upload source or download destination; for deletes, the server path.
            /// </summary>
            public String path;
            /// <summary>
            /// Temp zip location when fileData.isCompressed; set by the sending thread for uploads
            /// and by the start result for downloads.
            /// </summary>
            public String tmpPath;
            public FileStream fis;
            public FileStream fos;
            /// <summary>
            /// Expected byte count used for progress; for compressed uploads, the zipped size.
            /// </summary>
            public long size;
            /// <summary>
            /// Bytes received so far for a download; reset to 0 before an upload's send loop.
            /// </summary>
            public long processSize;
            /// <summary>
            /// SProc.GetMillis time of creation or of the last received bulk, checked by the timer.
            /// </summary>
            public long updateTime;
            /// <summary>
            /// Download: last bulk number acknowledged to the server. Upload: count of bulks
            /// already acknowledged, compared against uploadBulkNo.
            /// </summary>
            public int bulkNo;
            /// <summary>
            /// Last bulk number the server acknowledged for an upload.
            /// </summary>
            public int uploadBulkNo;
            public SendingFileThread sendingFileThreadThread;
            public PSystemFileData fileData;
            /// <summary>
            /// Reused 16-byte download acknowledgement, created on the first bulk.
            /// </summary>
            public ByteBuffer uploadProgressPacket;
            public FileTransfer(int operation, String path, PSystemFileData fileData)
            {
                this.operation = operation;
                this.path = path;
                this.fileData = fileData;
                updateTime = SProc.GetMillis();
            }
        }
        /// <summary>
        /// Sends one upload on its own thread, started by the constructor, with only one bulk
        /// awaiting acknowledgement at a time.
        /// </summary>
        public class SendingFileThread
        {
            private AESFileTransferProtocolClient _parent;
            private long _id;
            private FileTransfer _fileTransfer;
            private byte[] _buffer;
            public SendingFileThread(AESFileTransferProtocolClient parent, FileTransfer fileTransfer, long id)
            {
                this._parent = parent;
                this._fileTransfer = fileTransfer;
                this._id = id;

                // Layout: id in bytes 0-7, then bytes 8-15 for the zipped size notice or bytes
                // 8-11 for the bulk length, with data from byte 12.
                _buffer = new byte[12 + _parent._fileBulkSize];

                // Threads are foreground by default, so an upload in progress keeps the process
                // alive.
                Thread at = new Thread(this.Run);
                at.Start();
            }
            /// <summary>
            /// Zips when needed, sends bulks one acknowledgement at a time, then sends
            /// CompleteFileTransfer. On IOException it reports FtErrorIO to both sides and drops
            /// the entry; in every case it then closes the source and deletes any temp zip.
            /// </summary>
            public void Run()
            {
                String path;
                try
                {
                    path = _fileTransfer.path;

                    // 送信バッファにidを入れる
                    Buffer.BlockCopy(BitConverter.GetBytes(this._id), 0, _buffer, 0, 8);

                    if (_fileTransfer.fileData.isCompressed)
                    {
                        // 圧縮を行う
                        SPath tmpPath = SPath.FromTempBase("TCPClient/" + new SPath(path).Name);
                        _fileTransfer.tmpPath = (string)tmpPath;
                        Directory.CreateDirectory(tmpPath.Directory);
                        if (!(new SZip(path, (string)tmpPath).Do()))
                        {
                            throw new IOException("Unable to compress file.");
                        }
                        // 圧縮ファイルをオープンし直す
                        try
                        {
                            _fileTransfer.fis = new FileStream((string)tmpPath, FileMode.Open);
                        }
                        catch (FileNotFoundException e)
                        {
                            throw new IOException(e.Message, e);
                        }
                        // サイズが圧縮前のサイズになていて困る
                        long size = tmpPath.Size;
                        // 送る値に入っている圧縮前のサイズを書き換える
                        _fileTransfer.fileData.size = _fileTransfer.size = size;
                        // 送信バッファに圧縮後のサイズを入れる
                        Buffer.BlockCopy(BitConverter.GetBytes(size), 0, _buffer, 8, 8);
                        // The server learns the zipped size through a 16-byte
                        // UpdateFileTransferSize message of id plus size, sent before any bulk.
                        _parent.SystemWrite((byte)TCPSystemCommand.UpdateFileTransferSize, _buffer, 16);
                    }
                    // 通知の初期化
                    _fileTransfer.processSize = 0;
                    while (true)
                    {
                        int len;
                        // Reads at most one bulk after the 12-byte header; a return of 0 marks the
                        // end of the file.
                        len = _fileTransfer.fis.Read(_buffer, 12, _parent._fileBulkSize);
                        if (len <= 0)
                        {
                            break;
                        }
                        // 送信バッファにバルクのサイズを入れる
                        Buffer.BlockCopy(BitConverter.GetBytes(len), 0, _buffer, 8, 4);
                        // Sends id, length and data, len + 12 bytes in all; the length overwrites
                        // bytes 8-11, which held the size notice earlier.
                        _parent.SystemWrite((byte)TCPSystemCommand.ProgressFileTransfer, _buffer, len + 8 + 4);
                        // bulkNo counts acknowledged bulks and uploadBulkNo is the server's last
                        // acknowledgement. Example: after the first bulk, bulkNo 0 and
                        // uploadBulkNo 0 keep this loop waiting until the acknowledgement sets
                        // uploadBulkNo to 1; bulkNo then becomes 1, and the second bulk waits for
                        // 2.
                        while (_fileTransfer.bulkNo >= _fileTransfer.uploadBulkNo)
                        {
                            // 転送がエラーで取り除かれたか、接続が切れたら送るのをやめる
                            if (!_parent._fileTransfers.ContainsKey(_id)) return;
                            if (!_parent.IsConnected) throw new IOException("Connection closed.");
                            // Polls every millisecond; an early return on a removed id still runs
                            // the finally block.
                            Thread.Sleep(1);
                        }
                        this._fileTransfer.bulkNo++;
                    }

                    // The completion message is just the id; the server's final TransferResult
                    // then triggers OnCompletedFileTransfer and removal.
                    byte[] endbuf = new byte[8];
                    Buffer.BlockCopy(BitConverter.GetBytes(this._id), 0, endbuf, 0, 8);
                    _parent.SystemWrite((byte)TCPSystemCommand.CompleteFileTransfer, endbuf);

                }
                catch (IOException)
                {
                    // Compression, read and connection failures end here: the server gets
                    // FtErrorIO with the id, the callback gets the error, and the entry is
                    // removed.
                    ByteBuffer gb = new ByteBuffer(9);
                    gb.PutByte(FileTransferCommand.FtErrorIO);
                    gb.PutLong(this._id);
                    _parent.SystemWrite((byte)TCPSystemCommand.TransferResult, gb.ToArray());
                    if (_parent._iReceivedFilePacket != null)
                    {
                        _parent._iReceivedFilePacket.OnErrorFileTransfer((int)FTP_OPER.UPLOAD, FileTransferCommand.FtErrorIO, "'IO' Error has been occured with file transfer (" + this._id + ").", _parent, this._id, _fileTransfer.path, _fileTransfer.fileData);
                    }
                    this._parent._fileTransfers.TryRemove(this._id, out _);
                }
                finally
                {
                    try
                    {
                        // fis is still null when zipping fails before the temp file is reopened.
                        _fileTransfer.fis?.Close();
                    }
                    catch (IOException e)
                    {
                        // これは放っておいていい 
                        Console.Error.WriteLine(e.Message);
                        Console.Error.WriteLine(e.StackTrace);
                    }
                    // Removes the temp zip whether or not the upload finished.
                    if (_fileTransfer.fileData.isCompressed)
                    {
                        // 圧縮ファイルを削除する
                        FileUtil.Delete(_fileTransfer.tmpPath);
                    }
                }
            }
        }
    }
}
