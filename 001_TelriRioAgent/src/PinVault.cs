using System.Security.Cryptography;
using System.Text.Json;

namespace TelriRio.Agent;

/// <summary>
/// What this host keeps of its PIN: the salt, the iteration count and the SRP verifier, never the
/// PIN itself. Kept as one file under the data folder.
/// </summary>
public sealed class PinVault
{
    private readonly string _file;

    public byte[] Salt { get; private set; } = [];
    public int Iterations { get; private set; } = Srp.Iterations;
    public byte[] Verifier { get; private set; } = [];

    /// <summary>False until a PIN has been set on this machine.</summary>
    public bool HasPin => Verifier.Length > 0;

    public PinVault(string dataDir)
    {
        _file = Path.Combine(dataDir, "remote-pin.json");
        if (!File.Exists(_file)) return;
        var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file));
        if (saved == null) return;
        Salt = saved.Salt; Iterations = saved.Iterations; Verifier = saved.Verifier;
    }

    /// <summary>A new salt each time, so the same PIN set twice gives a different verifier.</summary>
    public void SetPin(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var verifier = Srp.Verifier(pin, salt, Srp.Iterations);
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(new Saved(salt, Srp.Iterations, verifier)));
        Salt = salt; Iterations = Srp.Iterations; Verifier = verifier;
    }

    private sealed record Saved(byte[] Salt, int Iterations, byte[] Verifier);
}
