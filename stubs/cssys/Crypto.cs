// Stand-in for the maker's library cssys (not served by any registry): Crypto, handing on to System.Security.Cryptography.
using System.Security.Cryptography;
using System.Text;

namespace cssys;

/// <summary>
/// 暗号化ユーティリティ
/// </summary>
public static class Crypto
{
    public interface ICrypto
    {
        byte[] Key { get; set; }
        byte[] IV { get; set; }
    }

    /// <summary>
    /// AES鍵とIV（keyがnullのときは呼び出し側が設定する）
    /// </summary>
    public class AesCrypto : ICrypto
    {
        public AesCrypto(byte[] key)
        {
            Key = key;
            IV = RandomNumberGenerator.GetBytes(16);
        }
        public byte[] Key { get; set; }
        public byte[] IV { get; set; }
    }

    public static byte[] Encrypt(ICrypto crypto, byte[] data, int offset)
    {
        using var aes = Aes.Create();
        aes.Key = crypto.Key;
        return aes.EncryptCbc(data.AsSpan(offset), crypto.IV, PaddingMode.PKCS7);
    }

    public static byte[] Decrypt(ICrypto crypto, byte[] data, int offset, int length)
    {
        using var aes = Aes.Create();
        aes.Key = crypto.Key;
        return aes.DecryptCbc(data.AsSpan(offset, length), crypto.IV, PaddingMode.PKCS7);
    }

    public static byte[] Sha1(string value) => SHA1.HashData(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// RSA鍵（PEM文字列）による暗号化
    /// </summary>
    public static class RSA
    {
        public static void CreateKeys(ref string publicKey, ref string privateKey, int bits)
        {
            using var rsa = System.Security.Cryptography.RSA.Create(bits);
            publicKey = rsa.ExportRSAPublicKeyPem();
            privateKey = rsa.ExportRSAPrivateKeyPem();
        }

        public static byte[] Encrypt(byte[] data, string publicKey, int bits) => Use(publicKey, rsa => rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA1));

        public static byte[] Decrypt(byte[] data, string privateKey, int bits) => Use(privateKey, rsa => rsa.Decrypt(data, RSAEncryptionPadding.OaepSHA1));

        private static byte[] Use(string pem, Func<System.Security.Cryptography.RSA, byte[]> work)
        {
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(pem);
            return work(rsa);
        }
    }
}
