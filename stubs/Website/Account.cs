// Stand-in for the website's account database: one in-memory account with its devices, the
// pairings between its PCs and phones, and the codes and links being handed out. Nothing is kept
// after the process ends.
using System.Security.Cryptography;
using System.Text.Json;

namespace WebsiteStandIn;

/// <summary>A signed-in device of the account: a PC ("windows") or a phone ("android").</summary>
public sealed class Device
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public string Type { get; init; } = "windows";
    public string PublicKey { get; set; } = "";
    public string? HardwareId { get; set; }
    public string Token { get; set; } = "";
    public List<string> LanHosts { get; set; } = new();
    public DateTime? LastSeenUtc { get; set; }
    /// <summary>Duplicate-PC role: "none", "main" or "copy"; MainId is the main PC of a copy.</summary>
    public string Role { get; set; } = "none";
    public long MainId { get; set; }
    /// <summary>What a copy last reported (replica.php report).</summary>
    public long? Synced { get; set; }
    public long? Total { get; set; }
    public JsonElement? Status { get; set; }
    /// <summary>Offered as a remote-desktop host: set by its remote.php poll, cleared by withdraw.</summary>
    public bool Hosting { get; set; }
    /// <summary>The share links a duplicate PC holds (share.php hold).</summary>
    public List<string> Held { get; set; } = new();
    /// <summary>The relays the owner assigned this PC, which its rtc.php poll returns when it asks for them.</summary>
    public List<(string Host, int Port, string Pin, string Token)> Relays { get; set; } = new();
    /// <summary>A phone's wake-ups a PC asked for (push.php wake_phone), kept since no push is sent.</summary>
    public List<(long Pc, DateTime AtUtc)> Wakes { get; } = new();
}

/// <summary>A viewer's remote-desktop session with a PC (remote.php), as the website relays it.</summary>
public sealed class RemoteSession
{
    public string Sid { get; init; } = "";
    public long HostId { get; init; }
    public string Offer { get; init; } = "";
    public string? Who { get; init; }
    public string? Fingerprint { get; init; }
    /// <summary>Whether the host's poll has collected the offer.</summary>
    public bool Delivered { get; set; }
    public string? Answer { get; set; }
    public List<(string Candidate, string Mid)> HostCandidates { get; } = new();
    public bool Closed { get; set; }
}

/// <summary>A phone's request sealed with its session's fallback key, handed to the PC as an rtc.php http_job.</summary>
public sealed class HttpJob
{
    public long Id { get; init; }
    public long Session { get; init; }
    public long PcId { get; init; }
    public long ReqId { get; init; }
    public string Enc { get; init; } = "";
    /// <summary>Whether the PC's poll has collected it.</summary>
    public bool Delivered { get; set; }
    /// <summary>The PC's http_result: the sealed answer, or an error.</summary>
    public string? Result { get; set; }
    public string? Error { get; set; }
}

/// <summary>A visitor's browser opening a share link (share.php), handed to a PC as an rtc.php guest.</summary>
public sealed class ShareGuest
{
    public string Sid { get; init; } = "";
    public string ShareId { get; init; } = "";
    public long PcId { get; init; }
    public string Offer { get; init; } = "";
    public List<string> VisitorCandidates { get; } = new();
    /// <summary>Whether the PC's poll has collected the offer.</summary>
    public bool Delivered { get; set; }
    public string? Answer { get; set; }
    public List<string> PcCandidates { get; } = new();
    public bool Closed { get; set; }
}

/// <summary>A phone-QR sign-in started with link.php start.</summary>
public sealed class LinkRequest
{
    public string Code { get; init; } = "";
    public string Secret { get; init; } = "";
    public DateTime ExpiresUtc { get; init; }
    public string DeviceName { get; init; } = "";
    public string PublicKey { get; init; } = "";
    public string? HardwareId { get; init; }
    public bool Profile { get; init; }
    /// <summary>"pending", "approved" or "cancelled"; "expired" is worked out from ExpiresUtc.</summary>
    public string State { get; set; } = "pending";
    public Device? Device { get; set; }
}

/// <summary>A device of the account that called the website from a PC's hotspot, as hotspot.php lists it.</summary>
public sealed record HotspotClient(long PcId, string Ip, List<string> Addresses, bool AlreadyAuthorized);

public sealed class Account
{
    public readonly object Lock = new();

    public long UserId { get; } = 1;
    public string UserName { get; set; } = "Owner";
    public string Email { get; set; } = "owner@example.test";
    public string Password { get; set; } = "password1";
    public bool? ConsentAccepted { get; set; }

    /// <summary>The plan: free unless a test's own call (/test/set_plan) sets another.</summary>
    public Plan Plan { get; set; } = Plan.Free;

    public Dictionary<long, Device> Devices { get; } = new();
    /// <summary>Pairings as (PC id, phone id).</summary>
    public HashSet<(long Pc, long Phone)> Pairings { get; } = new();
    /// <summary>Phone pairing codes (pair.php create): code to PC id and expiry.</summary>
    public Dictionary<string, (long Pc, DateTime ExpiresUtc)> PairCodes { get; } = new();
    /// <summary>Duplicate-PC codes (replica.php create_code): code to main PC id and expiry.</summary>
    public Dictionary<string, (long Main, DateTime ExpiresUtc)> CopyCodes { get; } = new();
    public Dictionary<string, LinkRequest> Links { get; } = new();
    /// <summary>Share links registered by the PCs (share.php register): id to the PC and expiry.</summary>
    public Dictionary<string, (long Pc, DateTime ExpiresUtc)> Shares { get; } = new();
    /// <summary>Visitors of share links, by sid.</summary>
    public Dictionary<string, ShareGuest> Guests { get; } = new();
    /// <summary>Remote-desktop sessions by sid.</summary>
    public Dictionary<string, RemoteSession> Remote { get; } = new();
    /// <summary>rtc.php sessions offered to a PC, by session id: another PC's invitations and the phones' offers (PcLink.cs).</summary>
    public Dictionary<long, PcLinkSession> PcLinks { get; } = new();
    /// <summary>The phones' sealed requests for the PCs (rtc.php http_jobs), by id.</summary>
    public Dictionary<long, HttpJob> HttpJobs { get; } = new();
    /// <summary>The owner's encryption as their phone set it (keys.php pc_state): on or off, unlocked by the
    /// phone, and the key the phone handed the website for each PC.</summary>
    public bool Encrypted { get; set; }
    public bool PhoneUnlock { get; set; }
    public Dictionary<long, string> PcKeys { get; } = new();
    /// <summary>The Windows release the site offers (release_latest.php): none unless a test publishes one.</summary>
    public (string Version, byte[] Bytes)? Release { get; set; }
    /// <summary>The account's devices seen on a PC's hotspot (hotspot.php clients): none unless a test adds one.</summary>
    public List<HotspotClient> HotspotClients { get; } = new();

    private long _nextId = 100;

    public Device AddDevice(string name, string type, string publicKey, string? hardwareId)
    {
        // The same PC signing in again (same hardware id, and the key pair it keeps) keeps its
        // device row, with a new token.
        var d = hardwareId == null ? null
            : Devices.Values.FirstOrDefault(x => x.HardwareId == hardwareId && x.PublicKey == publicKey && x.Type == type);
        d ??= new Device { Id = ++_nextId, Type = type };
        d.Name = name;
        d.PublicKey = publicKey;
        d.HardwareId = hardwareId;
        d.Token = NewSecret();
        Devices[d.Id] = d;
        return d;
    }

    public Device? ByToken(string? token) =>
        string.IsNullOrEmpty(token) ? null : Devices.Values.FirstOrDefault(d => d.Token == token);

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
}

/// <summary>The account's plan, in the shape PlanState reads from "entitlements".</summary>
public sealed record Plan(string Tier, Dictionary<string, int> Features, DateTime? EndsAtUtc)
{
    /// <summary>The free plan: none of the paid features, and no duplicate PC.</summary>
    public static Plan Free => new("Free", new() { ["drive"] = 0, ["chat"] = 0, ["face_recognition"] = 0, ["duplicates"] = 0 }, null);

    public object Entitlements() => new
    {
        tier = new { name = Tier },
        features = Features,
        ends_at = EndsAtUtc?.ToString("o"),
        fallback = EndsAtUtc == null ? new Dictionary<string, int>() : Free.Features,
        fallback_name = EndsAtUtc == null ? null : "Free",
    };
}
