using System.Security.Cryptography;

namespace OneClip.Services;

/// <summary>
/// End-to-end encryption of inbox messages: ECDH on P-256 with a fresh ephemeral key per message,
/// the shared secret hashed into an AES-GCM key. Keys and texts travel in Base64, public keys as SubjectPublicKeyInfo.
/// </summary>
public static class E2EService
{
    private static ECDiffieHellman? _privateKey;

    public static bool IsInitialized => _privateKey != null;

    /// <summary>
    /// Loads the user's key pair from crypto/privateKey (stored encrypted with EncryptionService, so the
    /// user's devices share it) or creates and stores one, then publishes the public half under crypto/publicKey.
    /// </summary>
    public static async Task InitializeAsync(FirebaseDatabaseService db, string userId)
    {
        var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var stored = await db.GetCryptoKeyAsync(userId, "privateKey");
        if (stored != null)
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(EncryptionService.Decrypt(stored, userId)), out _);
        else
            await db.SetCryptoKeyAsync(userId, "privateKey",
                EncryptionService.Encrypt(Convert.ToBase64String(key.ExportPkcs8PrivateKey()), userId));

        await db.SetCryptoKeyAsync(userId, "publicKey", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        _privateKey = key;
    }

    public static (string encryptedContent, string ephemeralPublicKey) EncryptForRecipient(string content, string recipientPublicKey)
    {
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var sharedKey = DeriveKey(ephemeral, recipientPublicKey);
        return (EncryptionService.Seal(sharedKey, content), Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo()));
    }

    public static string DecryptFromSender(string encryptedContent, string ephemeralPublicKey)
    {
        if (_privateKey == null) throw new InvalidOperationException("E2EService não inicializado.");
        return EncryptionService.Open(DeriveKey(_privateKey, ephemeralPublicKey), encryptedContent);
    }

    private static byte[] DeriveKey(ECDiffieHellman own, string otherPublicKey)
    {
        using var other = ECDiffieHellman.Create();
        other.ImportSubjectPublicKeyInfo(Convert.FromBase64String(otherPublicKey), out _);
        return own.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256);
    }
}
