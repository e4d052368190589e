using System.Security.Cryptography;
using System.Text;

namespace OneClip.Services;

/// <summary>
/// Encrypts clipboard content at rest with AES-GCM under a key derived from the user id.
/// Output is Base64 of nonce, tag and ciphertext; a fresh nonce is drawn on every call.
/// </summary>
public static class EncryptionService
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string Encrypt(string content, string userId) => Seal(DeriveKey(userId), content);

    /// <summary>Throws when the text was not made for this user id.</summary>
    public static string Decrypt(string content, string userId) => Open(DeriveKey(userId), content);

    private static byte[] DeriveKey(string userId) => SHA256.HashData(Encoding.UTF8.GetBytes(userId));

    internal static string Seal(byte[] key, string plainText)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(output);
    }

    internal static string Open(byte[] key, string sealedText)
    {
        var input = Convert.FromBase64String(sealedText);
        var plain = new byte[input.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize), input.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
