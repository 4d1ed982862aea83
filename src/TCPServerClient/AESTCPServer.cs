/*
 * Server half of the AES login. On each new connection it sends the protocol version and its RSA
 * public key. It then decrypts the client's answer with its private key, lets the Authentication
 * delegate approve the user and password, and installs a per-connection AES cryptor on success.
 * Frames with the Crypto header bit are encrypted and decrypted with that connection's cryptor,
 * using the same id-code and clear-header layout as the client.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using cssys;

namespace TCPServerClient
{
    public class AESTCPServer : TCPServer
    {
        /// <summary>
        /// RSA key size in bits for the pair made in the constructor; the client passes this same
        /// value when encrypting.
        /// </summary>
        public const int RSAKeySize = 4096;
        public const int KeySize = 128 / 8;
        public const int KeyBits = KeySize * 8;

        // 公開鍵と秘密鍵のペア(認証用)
        private string _publicKey;
        private string _privateKey;

        protected byte[] _idCode;

        public Func<AESTCPServer, ClientConnection, string, string, bool> Authentication;

        public AESTCPServer(int port = DefaultPort) : base(port)
        {
            // Each server instance makes its own key pair, and every new connection triggers the
            // public-key greeting.
            Crypto.RSA.CreateKeys(ref _publicKey, ref _privateKey, RSAKeySize);
            NewClientConnection += OnNewClientConnection;
        }

        public string IdCode { set => _idCode = Crypto.Sha1(value); }

        protected void OnNewClientConnection(TCPServer sender, ClientConnection cc)
        {
            ByteBuffer b = new ByteBuffer(8192);
            b.PutString(BasicDefinitions.PROTOCOL_VERSION.ToString(), Encoding.UTF8);
            b.PutString(_publicKey, Encoding.UTF8);
            cc.SystemWrite((byte)TCPSystemCommand.PublicKey, b.Buffer, b.Size, false);
        }

        /// <summary>
        /// Connections start unauthenticated; only a successful key exchange sets IsAuthenticated.
        /// </summary>
        protected override bool DefaultAuthenticated => false; // AESでなければ認証済にはしない

        protected override byte[] OnPacketEncode(ClientConnection cc, byte[] pkt)
        {
            byte[] ret = base.OnPacketEncode(cc, pkt);
            pkt = ret;
            // Encoding applies only to connections that have a cryptor, so frames pass through
            // unchanged until a login succeeds.
            if ((cc.Cryptor != null) && (pkt[0] & TCPHeaderBit.Crypto) != 0)
            {
                // 暗号化する
                if (_idCode != null)
                {
                    int len = _idCode.Length;
                    ret = new byte[len + pkt.Length];
                    Buffer.BlockCopy(_idCode, 0, ret, 0, len);
                    Buffer.BlockCopy(pkt, 0, ret, len, pkt.Length);
                }

                ret = Crypto.Encrypt(cc.Cryptor, ret, 0);

                byte[] stmp = new byte[ret.Length + TCPHeaderBit.HeaderSize];
                Buffer.BlockCopy(pkt, 0, stmp, 0, TCPHeaderBit.HeaderSize);
                Buffer.BlockCopy(ret, 0, stmp, TCPHeaderBit.HeaderSize, ret.Length);
                ret = stmp;
            }
            return ret;
        }
        protected override byte[] OnPacketDecode(ClientConnection cc, byte[] pkt)
        {
            // Mirror of the encoder: decrypt past the clear header, check and strip the id code
            // (null on mismatch), then base-decode the recovered frame.
            byte[] ret = pkt;
            if ((cc.Cryptor != null) && (pkt[0] & TCPHeaderBit.Crypto) != 0)
            {
                // 復号する
                ret = Crypto.Decrypt(cc.Cryptor, pkt, TCPHeaderBit.HeaderSize, pkt.Length - TCPHeaderBit.HeaderSize);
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
            return base.OnPacketDecode(cc, ret);
        }

        protected override void OnSystemCommand(ClientConnection cc, byte command, byte[] pkt)
        {
            base.OnSystemCommand(cc, command, pkt);

            if (command == (byte)TCPSystemCommand.EncryptedAesKey)
            {
                // A second key message on an authenticated connection gets a failure result and
                // leaves the existing cryptor in place.
                if (cc.IsAuthenticated)
                {
                    // 承認済のコネクションへの再要求
                    cc.SystemWrite((byte)TCPSystemCommand.Result, new byte[1], -1, false);
                    return;
                }
                // 認証
                byte[] buf = null;
                try
                {
                    // Any decryption failure is answered with a zero Result byte, which the client
                    // reads as rejected.
                    buf = Crypto.RSA.Decrypt(pkt, _privateKey, RSAKeySize);
                }
                catch (Exception)
                {
                    cc.SystemWrite((byte)TCPSystemCommand.Result, new byte[1], -1, false);
                    return;
                }

                ByteBuffer b = new ByteBuffer(buf, 0);
                // Field order must match the client's buffer; the IV is read with KeySize, 16
                // bytes, which equals the AES block size.
                byte[] key = b.GetByteArray(KeySize);
                byte[] iv = b.GetByteArray(KeySize);
                byte userLength = b.GetByte();
                string user = Encoding.UTF8.GetString(b.GetByteArray(userLength));
                byte passwordLength = b.GetByte();
                string password = Encoding.UTF8.GetString(b.GetByteArray(passwordLength));

                bool authenticated = false;

                // With no Authentication delegate every login is rejected. On approval the cryptor
                // is set before IsAuthenticated, and then Result byte 1 is sent.
                if (Authentication != null)
                {
                    if (Authentication(this, cc, user, password))
                    {
                        cc.Cryptor = new Crypto.AesCrypto(null);
                        cc.Cryptor.IV = iv;
                        cc.Cryptor.Key = key;

                        cc.IsAuthenticated = true;
                        cc.SystemWrite((byte)TCPSystemCommand.Result, new byte[] { 1 }, -1, false);
                        authenticated = true;
                    }
                }
                if (!authenticated)
                {
                    cc.SystemWrite((byte)TCPSystemCommand.Result, new byte[1], -1, false);
                }
            }
        }
    }
}
