/*
 * Shared constants for file transfer: status codes whose messages sit in a table indexed by code,
 * operation codes for each side, and the callback interface a server implements to take part in
 * transfers.
 */
using System;
using System.Runtime;
using CsSCPOH;
using cssys;

namespace TCPServerClient
{
    public static class FileTransferCommand
    {
        /// <summary>
        /// Timeout in milliseconds, i.e. 20 seconds.
        /// </summary>
        public const int FileTransferTimeout = 20 * 1000;
        /// <summary>
        /// Indexed by the Ft codes below, with slot 9 empty; each entry has the form status:text,
        /// where status is OK or Error.
        /// </summary>
        private static readonly string[] FtErrorMessages = new string[]
        {
            "OK:Succeed", // 0
		    "Error:IO exception occurred", // 1
		    "Error:A file exist already", // 2
		    "Error:A file not found", // 3
		    "Error:A alias not found", // 4
		    "Error:Timeout occurred", // 5
		    "Error:An invalid packet", // 6
		    "Error:Access denied", // 7
		    "Error:Unknown", // 8
		    null,
            "OK:Start command succeeded", // 10
	    };
        public const int FtSucceeded = 0;
        public const int FtErrorIO = 1;
        public const int FtErrorFileExistAlready = 2;
        public const int FtErrorFileNotFound = 3;
        public const int FtErrorAliasNotFound = 4;
        public const int FtErrorTimeout = 5;
        public const int FtErrorPacket = 6;
        public const int FtErrorAccessDenied = 7;
        public const int FtErrorUnknown = 8;
        public const int FtStartCommandSucceeded = 10;

        /// <summary>
        /// Server operations. The client constants are the mirror view: a client receive is a
        /// server send and vice versa, while delete is the same on both sides.
        /// </summary>
        public const int SOP_Receive = 0;
        public const int SOP_Send = 1;
        public const int SOP_Delete = 2;

        // client operator
        public const int COP_Receive = SOP_Send;
        public const int COP_Send = SOP_Receive;
        public const int COP_Delete = SOP_Delete;

        /// <summary>
        /// Returns null for codes outside the table or for the empty slot. Otherwise it returns the
        /// full entry, or only the text after the colon when hasSuccessOrErrorStatus is false; e.g.
        /// 3 gives "A file not found".
        /// </summary>
        public static string GetErrorMessage(int errorNo, bool hasSuccessOrErrorStatus)
        {
            if (errorNo < 0 || errorNo >= FtErrorMessages.Length)
            {
                return null;
            }
            string em = FtErrorMessages[errorNo];
            if (em == null)
            {
                return null;
            }
            if (hasSuccessOrErrorStatus)
            {
                return em;
            }
            return em.Split(':')[1];
        }
        /// <summary>
        /// True only for entries whose status is OK, which in the table are codes 0 and 10; unknown
        /// codes and the empty slot give false.
        /// </summary>
        public static bool IsSuccess(int errorNo)
        {
            if (errorNo < 0 || errorNo >= FtErrorMessages.Length)
            {
                return false;
            }
            string em = FtErrorMessages[errorNo];
            if (em == null)
            {
                return false;
            }

            string status = em.Split(':')[0];
            if (status == "OK")
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Callbacks for server-side transfers; OnStartFileTransfer returns a string and passes file
    /// data back through outFileData.
    /// </summary>
    public interface IReceivedFilePacketServer
    {
        string OnStartFileTransfer(int operation, TCPServer server, long id, ClientConnection cc, string filePath, PSystemFileData data, out PSystemFileData outFileData);
        void OnProgressFileTransfer(int operation, TCPServer server, long id, ClientConnection cc, string path, PSystemFileData data, double percentage);
        CsCPOH.ProtocolClass OnCompletedFileTransfer(int operation, TCPServer server, long id, ClientConnection cc, string path, PSystemFileData data);
        void OnErrorFileTransfer(int operation, int errorNo, TCPServer server, long id, ClientConnection cc, string path, PSystemFileData data);
        void OnTimeoutReceivingFile(TCPServer server, long id, ClientConnection cc, string path, PSystemFileData data);
        // default
        public string OnReceivingFilePacket(long id, ClientConnection cc, APacket packet, string filePath, PSystemFileData data)
        {
            return filePath;
        }
        public string OnReceivingFilePacket(long id, ClientConnection cc, SPacketClass packet, string filePath, PSystemFileData data)
        {
            return filePath;
        }
    }
}
