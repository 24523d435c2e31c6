/*
 * Derives a 16-byte AES key from a password and runs raw AES-ECB over caller-supplied buffers.
 * Setting Password replaces KeyHash. The two-argument Encrypt and Decrypt use that KeyHash, and
 * the three-argument overloads take any key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorveRel.Cards;

internal class Encryptable
{
    private byte[] _keyHash;

    //write-only interface
    public string Password
    {
        // A null password sets KeyHash to null.
        set => _keyHash = KeyHashCalc(value);
    }

    public byte[] KeyHash => _keyHash;

    internal byte[] Decrypt(in byte[] data, int dataLength)
    {
        return Decrypt(in data, dataLength, KeyHash);
    }
    
    /// <summary>
    /// With no padding, dataLength must be a multiple of 16 and the key 16, 24 or 32 bytes long, or
    /// the AES transform throws. Only the first dataLength bytes of data are processed.
    /// </summary>
    internal byte[] Decrypt(in byte[] data, int dataLength, in byte[] key)
    {
        using var aes = Aes.Create();
        aes.Padding = PaddingMode.None;
        aes.Key = key;
        aes.Mode = CipherMode.ECB;
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(data, 0, dataLength);
    }

    internal byte[] Encrypt(in byte[] data, int dataLength)
    {
        return Encrypt(in data, dataLength, KeyHash);
    }
    
    /// <summary>
    /// Same rules as Decrypt: no padding, so dataLength must be a multiple of 16, and the result
    /// has exactly dataLength bytes.
    /// </summary>
    internal byte[] Encrypt(in byte[] data, int dataLength, in byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        byte[] encrypted;
        using var encryptor = aes.CreateEncryptor();
        using (var msEncrypt = new MemoryStream())
        using (var csEncrypt = new CryptoStream(msEncrypt,
            encryptor, CryptoStreamMode.Write))
        {
            csEncrypt.Write(data, 0, dataLength);
            csEncrypt.FlushFinalBlock();
            encrypted = msEncrypt.ToArray();
        }
        return encrypted;
    }

    /// <summary>
    /// The MD5 of the ASCII password, 16 bytes, becomes an AES-128 key. That key encrypts a fixed
    /// 7-byte ASCII string under ECB with the default PKCS7 padding. The padding fills the string
    /// to one 16-byte block, so the returned hash is always 16 bytes and is itself usable as an
    /// AES-128 key.
    /// </summary>
    private byte[] KeyHashCalc(string passwd)
    {
        if (passwd == null)
        {
            return null;
        }
        using var md5 = MD5.Create();
        var uid = Encoding.ASCII.GetBytes("ELROLIA");
        using var a = Aes.Create();
        a.Key = md5.ComputeHash(Encoding.ASCII.GetBytes(passwd));
        a.Mode = CipherMode.ECB;
        using var encryptor = a.CreateEncryptor();
        using (var encryptedClicksStream = new MemoryStream())
        using (var encryptor_transform_stream = new CryptoStream(
            encryptedClicksStream, encryptor, CryptoStreamMode.Write))
        {
            encryptor_transform_stream.Write(uid, 0, uid.Length);
            encryptor_transform_stream.FlushFinalBlock();
            return encryptedClicksStream.ToArray();
        }
    }

}
