using System.Text.RegularExpressions;

namespace TelriRio.Agent;

/// <summary>The gate between whoever knocked and whatever they are asking for.</summary>
public sealed class HostSecurity
{
    public required PinVault Vault { get; init; }
    public ConsentMode Consent { get; init; }
    public string Who { get; init; } = "someone";
    public string ControllerFingerprint { get; init; } = "";
    public string HostFingerprint { get; init; } = "";

    /// <summary>Answers "allow this?" on whichever trusted machine is reachable right now.</summary>
    public Func<string, CancellationToken, Task<bool>>? Ask { get; init; }

    /// <summary>How long proof of a secret may take to arrive once the channel is up.</summary>
    public TimeSpan AuthTimeout { get; init; } = TimeSpan.FromSeconds(90);

    /// <summary>How long a consent question waits before counting as declined.</summary>
    public TimeSpan AskTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>No frames for this long ends the session, so an unattended one is not left open forever.</summary>
    public TimeSpan Idle { get; init; } = TimeSpan.FromMinutes(120);

    /// <summary>Session tokens expire, so a number handed over long ago stops working on its own.</summary>
    public TimeSpan TokenLife { get; init; } = TimeSpan.FromHours(8);
}

/// <summary>What an SDP says about the connection it offers.</summary>
public static class Sdp
{
    /// <summary>The SHA-256 fingerprint an SDP carries for its DTLS certificate, normalized, or
    /// empty when it carries none. A machine enrolled before this check existed must keep working
    /// until it asks again, so absence is not refusal: only a fingerprint that is present and
    /// different is.</summary>
    public static string Fingerprint(string sdp)
    {
        // A null or empty offer counts as carrying no fingerprint.
        if (string.IsNullOrEmpty(sdp)) return "";
        // Only the first fingerprint line is read. The hash name before the value is matched but
        // not captured, and only hex digits and colons are taken.
        var m = Regex.Match(sdp, @"a=fingerprint:\S+\s+([0-9A-Fa-f:]+)");
        return m.Success ? Srp.NormalizeFingerprint(m.Groups[1].Value) : "";
    }
}

public sealed class HostSessionOptions
{
    public int Monitor { get; init; }
    /// <summary>
    /// These defaults go straight into the encoder: 30 frames a second at 6000 kbps.
    /// </summary>
    public int Fps { get; init; } = 30;
    public int Kbps { get; init; } = 6000;
    public bool PreferHardware { get; init; } = true;
    public bool AllowControl { get; init; }
    /// <summary>
    /// Vets each frame before it leaves this machine (region capture); false drops it, and
    /// the stream carries on with the last one that passed.
    /// </summary>
    public Func<byte[], int, int, bool>? AllowFrame { get; init; }
    /// <summary>Secret proof plus consent. Null only where this is driven from its own tests.</summary>
    public HostSecurity? Security { get; init; }
}
