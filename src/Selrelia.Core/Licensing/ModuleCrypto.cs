/*
 * Encrypts and decrypts module files with AES-GCM under a 32-byte key, producing one
 * self-contained byte array per module. Encrypt writes the magic constant and the 16-byte module
 * id as a header, fills in a random 12-byte nonce, then writes the tag and the ciphertext. Decrypt
 * first calls ReadId to check the length and the magic, then authenticates the header as
 * associated data, so it needs the key that was used to encrypt.
 */
using System.Security.Cryptography;
using System.Text;

namespace Selrelia.Core.Licensing;

/// <summary>
/// Шифрование модулей. Формат: [magic 8][moduleId 16][nonce 12][tag 16][ciphertext].
/// AAD = magic+moduleId; файл короче 52 байт (заголовок 24 + nonce 12 + tag 16) отвергается.
/// </summary>
public static class ModuleCrypto
{
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("TGMOD1\0\0");
    const int HeaderLen = 24;

    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);
    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static byte[] Encrypt(byte[] plain, string moduleIdHex, byte[] key)
    {
        // FromHexString throws on odd length or non-hex characters; an id of 32 hex characters
        // fills header bytes 8..23 exactly.
        var id = Convert.FromHexString(moduleIdHex);
        // Example: a 100-byte module gives a 152-byte file, made of a 24-byte header, a 12-byte
        // nonce, a 16-byte tag and 100 bytes of ciphertext.
        var file = new byte[HeaderLen + 12 + 16 + plain.Length];
        Magic.CopyTo(file, 0);
        id.CopyTo(file, 8);
        Span<byte> nonce = file.AsSpan(24, 12);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(key, 16);
        // The tag sits at bytes 36..51 and the ciphertext starts at 52. The whole 24-byte header
        // is authenticated, so changing the magic or the id makes decryption fail.
        aes.Encrypt(nonce, plain,
            ciphertext: file.AsSpan(24 + 12 + 16), tag: file.AsSpan(24 + 12, 16),
            associatedData: file.AsSpan(0, HeaderLen));
        return file;
    }

    /// <summary>Id модуля из заголовка без расшифровки.</summary>
    public static string? ReadId(ReadOnlySpan<byte> file) =>
        file.Length >= 52 && file.Slice(0, 8).SequenceEqual(Magic)
            ? Convert.ToHexString(file.Slice(8, 16)).ToLowerInvariant() : null;

    public static byte[]? Decrypt(byte[] file, byte[] key)
    {
        var id = ReadId(file);
        if (id == null || key.Length != 32) return null;
        try
        {
            // ReadId has already ensured at least 52 bytes, so this length is never negative, and
            // a 52-byte file decrypts to an empty array.
            var plain = new byte[file.Length - HeaderLen - 12 - 16];
            using var aes = new AesGcm(key, 16);
            // A wrong key or any altered byte throws CryptographicException. That is returned as
            // null, just like a bad header or a wrong key size.
            aes.Decrypt(file.AsSpan(24, 12), file.AsSpan(24 + 12 + 16), file.AsSpan(24 + 12, 16),
                plain, file.AsSpan(0, 24));
            return plain;
        }
        catch (CryptographicException) { return null; }
    }

    public static string Sha256Hex(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
}
