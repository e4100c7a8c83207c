using System.Buffers.Binary;
using System.Security.Cryptography;

namespace FileSyncClient.Services;

/// <summary>
/// Crypto for the fallback tunnel. Both sides swap fresh P-256 keys over the open data channel
/// and bind them with the device's Ed25519 identity (the handshake pins that key, so no MITM),
/// derive one session key, and seal every request and answer with AES-GCM. A tunnel request can
/// change files, so this has to hold up even though the channel is already encrypted.
/// </summary>
public static class RtcHttpCrypto
{
    /// <summary>
    /// An uncompressed P-256 point is 1 + 32 + 32 = 65 bytes, since each coordinate is 32 bytes.
    /// </summary>
    public const int PublicKeySize = 65;   // uncompressed point: 04 || X || Y
    public const int PrivateKeySize = 32;
    private const int TagSize = 16;
    private const int NonceSize = 12;

    /// <summary>
    /// This goes into HKDF as the info input. Both sides must use exactly these bytes, because any
    /// change changes every derived key.
    /// </summary>
    private static readonly byte[] Info = "FileSync rtc-http-fallback v1"u8.ToArray();

    /// <summary>Fresh key pair for one exchange.</summary>
    public static (byte[] PrivateKey, byte[] PublicKey) GenerateEphemeral()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var p = ecdh.ExportParameters(true);
        // D can come back shorter than 32 bytes when its leading bytes are zero. Pad restores the
        // fixed width, so a 31-byte D gets one zero byte in front.
        return (Pad(p.D!, PrivateKeySize), PublicBytes(p.Q));
    }

    /// <summary>Public half of a private key, for the device answering a challenge.</summary>
    public static byte[] PublicFromPrivate(byte[] privateKey)
    {
        using var ecdh = ImportPrivate(privateKey);
        return PublicBytes(ecdh.ExportParameters(false).Q);
    }

    /// <summary>
    /// Session key for this exchange. The salt is the two public keys put in canonical order, so
    /// each side computes the same value without having to say which one is "ours".
    /// </summary>
    public static byte[] DeriveSessionKey(byte[] myPrivate, byte[] theirPublic)
    {
        using var ecdh = ImportPrivate(myPrivate);
        using var their = ImportPublic(theirPublic);
        // This is the raw shared x-coordinate with no hash applied. The HKDF step below turns it
        // into the key.
        var shared = ecdh.DeriveRawSecretAgreement(their);
        // Our public key is recomputed from the private key, so the caller only has to keep the
        // private half.
        var salt = Salt(PublicBytes(ecdh.ExportParameters(false).Q), theirPublic);
        // The output is 32 bytes, which AesGcm takes as an AES-256 key.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, PrivateKeySize, salt, Info);
        // The shared secret is wiped once derived. The returned key is not wiped here; the caller
        // owns it.
        CryptographicOperations.ZeroMemory(shared);
        return key;
    }

    /// <summary>
    /// Nonce plus ciphertext plus tag. The job id rides in the AAD, so a job's answer cannot be
    /// moved onto a different request, and a replayed one decrypts only for its own id.
    /// </summary>
    public static byte[] Seal(byte[] key, long jobId, ReadOnlySpan<byte> plaintext)
    {
        // Each message gets a fresh random 12-byte nonce. It travels in front of the ciphertext,
        // where Open looks for it.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using var gcm = new AesGcm(key, TagSize);
        gcm.Encrypt(nonce, plaintext, cipher, tag, JobAad(jobId));

        // The layout is nonce, ciphertext, tag. A 100-byte plaintext gives 12 + 100 + 16 = 128
        // bytes.
        var blob = new byte[NonceSize + cipher.Length + TagSize];
        nonce.CopyTo(blob, 0);
        cipher.CopyTo(blob, NonceSize);
        tag.CopyTo(blob, NonceSize + cipher.Length);
        return blob;
    }

    public static byte[] Open(byte[] key, long jobId, ReadOnlySpan<byte> sealedBlob)
    {
        // 28 bytes is the smallest valid blob: an empty plaintext.
        if (sealedBlob.Length < NonceSize + TagSize) throw new CryptographicException("That fallback message is too short.");

        var nonce = sealedBlob[..NonceSize];
        var cipher = sealedBlob[NonceSize..^TagSize];
        var tag = sealedBlob[^TagSize..];
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(key, TagSize);
        // Decrypt throws if the tag, key or job id does not match, and then no plaintext is
        // returned.
        gcm.Decrypt(nonce, cipher, tag, plain, JobAad(jobId));
        return plain;
    }

    /// <summary>The two-message handshake puts a public key and the Ed25519 signature over it in 'kx'.</summary>
    public static string PackKx(byte[] publicKey, byte[] signature) =>
        Convert.ToBase64String(publicKey) + "." + Convert.ToBase64String(signature);

    public static bool TryUnpackKx(string wire, out byte[] publicKey, out byte[] signature)
    {
        publicKey = Array.Empty<byte>();
        signature = Array.Empty<byte>();
        // Base64 never contains '.', so the first dot is the separator.
        var dot = wire.IndexOf('.');
        if (dot < 0) return false;
        try
        {
            publicKey = Convert.FromBase64String(wire[..dot]);
            signature = Convert.FromBase64String(wire[(dot + 1)..]);
            // Only the public key's length is checked here. Whether the point is on the curve is
            // checked when it is imported.
            return publicKey.Length == PublicKeySize;
        }
        catch (FormatException) { return false; }
    }

    private static byte[] JobAad(long jobId)
    {
        var aad = new byte[8];
        // Both sides must encode the id the same way: 8 bytes, big-endian. Job 1 becomes seven
        // zero bytes and then 01.
        BinaryPrimitives.WriteInt64BigEndian(aad, jobId);
        return aad;
    }

    // Lexicographic order of the two public keys.
    private static byte[] Salt(byte[] a, byte[] b)
    {
        // Equal keys keep a first. Either order then yields the same salt.
        var (first, second) = CompareBytes(a, b) <= 0 ? (a, b) : (b, a);
        var salt = new byte[first.Length + second.Length];
        first.CopyTo(salt, 0);
        second.CopyTo(salt, first.Length);
        return salt;
    }

    private static int CompareBytes(byte[] a, byte[] b)
    {
        var n = Math.Min(a.Length, b.Length);
        for (var i = 0; i < n; i++)
            if (a[i] != b[i]) return a[i] - b[i];
        return a.Length - b.Length;
    }

    // Left-pads a value that is shorter than its fixed width.
    private static byte[] Pad(byte[] value, int size)
    {
        if (value.Length == size) return value;
        var padded = new byte[size];
        value.CopyTo(padded, size - value.Length);
        return padded;
    }

    private static byte[] PublicBytes(ECPoint q)
    {
        var bytes = new byte[PublicKeySize];
        bytes[0] = 4;
        Pad(q.X!, PrivateKeySize).CopyTo(bytes, 1);
        Pad(q.Y!, PrivateKeySize).CopyTo(bytes, 1 + PrivateKeySize);
        return bytes;
    }

    private static ECDiffieHellman ImportPrivate(byte[] privateKey)
    {
        if (privateKey.Length != PrivateKeySize) throw new CryptographicException("A private key is 32 bytes.");
        var ecdh = ECDiffieHellman.Create();
        // Only D is given. The public point is computed from it on import.
        ecdh.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = privateKey });
        return ecdh;
    }

    // The peer is untrusted wire data: turn anything off the curve into one catchable type.
    private static ECDiffieHellmanPublicKey ImportPublic(ReadOnlySpan<byte> publicKey)
    {
        if (publicKey.Length != PublicKeySize || publicKey[0] != 4)
            throw new CryptographicException("A public key is 65 bytes starting with 04.");
        var parameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = publicKey.Slice(1, PrivateKeySize).ToArray(),
                Y = publicKey.Slice(1 + PrivateKeySize, PrivateKeySize).ToArray(),
            },
        };
        try
        {
            using var ecdh = ECDiffieHellman.Create(parameters);
            return ecdh.PublicKey;
        }
        catch (Exception ex) when (ex is ArgumentException or PlatformNotSupportedException or CryptographicException)
        {
            throw new CryptographicException("The other side's fallback key is not valid.", ex);
        }
    }
}
