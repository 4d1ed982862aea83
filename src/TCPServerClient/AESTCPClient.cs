/*
 * Adds AES encryption and a password login to the TCP client. When the server sends its public
 * key, the client checks the protocol version and creates a random AES key. It then sends the key,
 * IV, user and password encrypted with that RSA key. From then on it encrypts frames that carry
 * the Crypto header bit, and the server's Result command sets the authenticated state.
 */
using cssys;
using System;
using System.Security.Cryptography;
using System.Text;

namespace TCPServerClient
{
    public class AESTCPClient : TCPClient
    {
        /// <summary>
        /// 16-byte (128-bit) AES key.
        /// </summary>
        public const int KeySize = 128 / 8;
        public const int KeyBits = KeySize * 8;

        protected string _user = "";
        protected string _password = "";
        protected byte[] _idCode;
        protected Crypto.ICrypto _cryptor;

        public Action<TCPClient, bool> Authenticated;

        public AESTCPClient(int port = DefaultPort) : base(port)
        {
        }

        /// <summary>
        /// Optional shared tag: its Crypto.Sha1 digest is prepended to each plaintext before
        /// encryption and checked after decryption.
        /// </summary>
        public string IdCode { set => _idCode = Crypto.Sha1(value); }
        public string User { get => _user; set { _user = value; } }
        public string Password { get => _password; set { _password = value; } }

        /// <summary>
        /// Runs the base encoding first. Only when there is a cryptor and the first header byte has
        /// the Crypto bit, it encrypts the whole encoded frame, id code first, and puts a clear
        /// copy of the header in front. E.g. HeaderSize h and ciphertext c give a frame of h + c
        /// bytes, with the header readable before decryption.
        /// </summary>
        protected override byte[] OnPacketEncode(byte[] pkt)
        {
            byte[] ret = base.OnPacketEncode(pkt);
            pkt = ret;
            if (_cryptor != null && (pkt[0] & TCPHeaderBit.Crypto) != 0)
            {
                // 暗号化する
                if (_idCode != null)
                {
                    int len = _idCode.Length;
                    ret = new byte[len + pkt.Length];
                    Buffer.BlockCopy(_idCode, 0, ret, 0, len);
                    Buffer.BlockCopy(pkt, 0, ret, len, pkt.Length);
                }

                ret = Crypto.Encrypt(_cryptor, ret, 0);

                byte[] stmp = new byte[ret.Length + TCPHeaderBit.HeaderSize];
                Buffer.BlockCopy(pkt, 0, stmp, 0, TCPHeaderBit.HeaderSize);
                Buffer.BlockCopy(ret, 0, stmp, TCPHeaderBit.HeaderSize, ret.Length);
                ret = stmp;
            }
            return ret;
        }
        protected override byte[] OnPacketDecode(byte[] pkt)
        {
            byte[] ret = pkt;
            // Decrypts everything after the clear header, which yields the original full frame
            // with its header for the base decoder. A wrong id code returns null instead.
            if (_cryptor != null && (pkt[0] & TCPHeaderBit.Crypto) != 0)
            {
                ret = Crypto.Decrypt(_cryptor, pkt, TCPHeaderBit.HeaderSize, pkt.Length - TCPHeaderBit.HeaderSize);
                if (_idCode != null)
                {
                    int len = _idCode.Length;
                    if (!SExtension.HSEquals(_idCode, ret, len))
                    {
                        return null;
                    }
                    byte[] tmp = new byte[ret.Length - len];
                    Buffer.BlockCopy(ret, len, tmp, 0, ret.Length - len);
                    ret = tmp;
                }
            }
            return base.OnPacketDecode(ret);
        }
        protected override void OnSystemCommand(byte command, byte[] pkt)
        {
            base.OnSystemCommand(command, pkt);

            switch (command)
            {
                // Key exchange: reads the version and the public key as two UTF-8 strings; a
                // version other than this build's PROTOCOL_VERSION throws.
                case (byte)TCPSystemCommand.PublicKey:
                    {
                        ByteBuffer b = new ByteBuffer(pkt, 0);
                        string ver = b.GetString(Encoding.UTF8);
                        string pkey = b.GetString(Encoding.UTF8);

                        string version = BasicDefinitions.PROTOCOL_VERSION.ToString();
                        if (ver != version)
                        {
                            // バージョンが違うときはエラーで落とす。
                            throw new Exception(string.Format("The server protocol version '{0}' bitween client one '{1}' is missmatch.", ver, version));
                        }

                        // シェアードキーをランダムに作る
                        byte[] key = new byte[KeySize];
                        RandomNumberGenerator.Fill(key);

                        Crypto.ICrypto cr = new Crypto.AesCrypto(key);

                        // The server reads this layout back: key, IV, one length byte and the
                        // UTF-8 user, then one length byte and the UTF-8 password.
                        ByteBuffer s = new ByteBuffer(8192);
                        s.PutByteArray(key);
                        s.PutByteArray(cr.IV);
                        byte[] user = Encoding.UTF8.GetBytes(_user);
                        s.PutByte((byte)user.Length);
                        s.PutByteArray(user);
                        byte[] password = Encoding.UTF8.GetBytes(_password);
                        s.PutByte((byte)password.Length);
                        s.PutByteArray(password);

                        byte[] encryptedShareKey = Crypto.RSA.Encrypt(s.ToArray(), pkey, AESTCPServer.RSAKeySize);

                        SystemWrite((byte)TCPSystemCommand.EncryptedAesKey, encryptedShareKey, -1, false);
                        // The cryptor is installed only after the key message is written, so that
                        // message goes out while _cryptor is still null and is not encrypted.
                        _cryptor = cr;
                    }
                    break;
                case (byte)TCPSystemCommand.Result:
                    {
                        // 認証はサーバーの判断なので、結果を受けるだけ。
                        bool result = pkt[0] != 0;
                        _isAuthenticated = result;
                        if(Authenticated != null)
                        {
                            Authenticated(this, result);
                        }
                    }
                    break;
            }
        }
    }
}
