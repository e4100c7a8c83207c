using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace FileSyncClient.Services.Nearby;

/// <summary>
/// This device's Nearby key pair (ECDSA P-256). The id is the SHA-256 of the public key, so an id
/// can only be claimed by whoever holds the private key.
/// </summary>
public sealed class NearbyIdentity : IDisposable
{
    private readonly ECDsa _key;

    /// <summary>The public key (SubjectPublicKeyInfo), as sent in offers and announcements.</summary>
    public byte[] PublicKey { get; }
    public string Id { get; }

    private NearbyIdentity(ECDsa key)
    {
        _key = key;
        PublicKey = key.ExportSubjectPublicKeyInfo();
        Id = IdOf(PublicKey);
    }

    /// <summary>The key kept in <paramref name="dir"/>, or a new one saved there.</summary>
    public static NearbyIdentity LoadOrCreate(string dir)
    {
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "identity.key");
        var key = ECDsa.Create();
        if (File.Exists(file))
        {
            key.ImportPkcs8PrivateKey(File.ReadAllBytes(file), out _);
        }
        else
        {
            key.GenerateKey(ECCurve.NamedCurves.nistP256);
            File.WriteAllBytes(file, key.ExportPkcs8PrivateKey());
        }
        return new NearbyIdentity(key);
    }

    /// <summary>A self-signed certificate on this key for the transfer listener; senders check it
    /// against the key the device announced.</summary>
    public X509Certificate2 MakeCertificate()
    {
        var request = new CertificateRequest("CN=Nearby " + Fingerprint(Id), _key, HashAlgorithmName.SHA256);
        using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        // Exported and loaded again: on Windows, TLS cannot use the key of a certificate made in memory.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }

    public byte[] Sign(string canonical) => _key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256);

    public static string IdOf(byte[] publicKey) => Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();

    /// <summary>The first 16 characters of the id, in fours, for people to compare by eye.</summary>
    public static string Fingerprint(string id)
    {
        string head = id.Length > 16 ? id[..16] : id;
        return string.Join(" ", head.ToUpperInvariant().Chunk(4).Select(c => new string(c)));
    }

    public static bool Verify(byte[] publicKey, string canonical, byte[] sig)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(Encoding.UTF8.GetBytes(canonical), sig, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public void Dispose() => _key.Dispose();
}
