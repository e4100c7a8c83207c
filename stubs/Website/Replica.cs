// Stand-in for the website's duplicate-PC bookkeeping (replica.php, and the "replica" and "peers"
// parts of the heartbeat): which PC of the account is the main one and which are its duplicates.
// How many duplicates a main PC may have comes from the plan ("duplicates"; none on the free plan).
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace WebsiteStandIn;

public static partial class Website
{
    static int Allowed(Account a) => a.Plan.Features.GetValueOrDefault("duplicates", 0);

    static IEnumerable<Device> Pcs(Account a) => a.Devices.Values.Where(d => d.Type == "windows").OrderBy(d => d.Id);

    static IEnumerable<Device> CopiesOf(Account a, Device main) => Pcs(a).Where(c => c.Role == "copy" && c.MainId == main.Id);

    static string? Seen(Device d) => d.LastSeenUtc?.ToString("o");

    /// <summary>How this PC is linked, as replica.php status and the heartbeat's "replica" say it.</summary>
    static object Replica(Account a, Device me)
    {
        a.Devices.TryGetValue(me.MainId, out var main);
        return new
        {
            role = me.Role,
            allowed = Allowed(a),
            main = me.Role == "copy" && main != null ? new { id = main.Id, name = main.Name } : null,
            copies = me.Role == "main"
                ? CopiesOf(a, me).Select(c => new
                    { id = c.Id, name = c.Name, last_seen_at = Seen(c), synced_count = c.Synced, main_count = c.Total, status = c.Status }).ToList<object>()
                : new List<object>(),
            all_pcs = Pcs(a).Select(p => new
            {
                id = p.Id, name = p.Name, is_me = p.Id == me.Id, last_seen_at = Seen(p), role = p.Role,
                of_name = p.Role == "copy" && a.Devices.TryGetValue(p.MainId, out var m) ? m.Name : null,
            }).ToList(),
        };
    }

    /// <summary>The PCs this one copies with: a main PC's duplicates, or a duplicate's main PC.</summary>
    static object Peers(Account a, Device me)
    {
        var peers = me.Role == "main" ? CopiesOf(a, me).ToList()
                  : me.Role == "copy" && a.Devices.TryGetValue(me.MainId, out var main) ? new List<Device> { main }
                  : new List<Device>();
        return peers.Select(p => new { id = p.Id, name = p.Name, role = p.Role, public_key = p.PublicKey, lan_hosts = p.LanHosts }).ToList();
    }

    static IResult ReplicaCall(Account a, JsonElement b, Device me)
    {
        switch (Str(b, "action"))
        {
            case "status":
                return Ok(Replica(a, me));

            case "create_code":
            {
                var code = Account.NewCode();
                a.CopyCodes[code] = (me.Id, DateTime.UtcNow.AddMinutes(10));
                return Ok(new { code, expires_in_seconds = 600 });
            }

            case "claim":
            {
                if (Str(b, "code") is not { } code || !a.CopyCodes.TryGetValue(code, out var c) || c.ExpiresUtc < DateTime.UtcNow
                    || !a.Devices.TryGetValue(c.Main, out var main))
                    return Err(404, "That code is not known or has run out. Make a new one on the main PC.", "bad_code");
                if (main.Id == me.Id) return Err(400, "A PC cannot be its own duplicate.");
                if (CopiesOf(a, main).Count() >= Allowed(a))
                    return Err(402, "Your plan does not include another duplicate server. Upgrade on the website first.", "upgrade_required");
                a.CopyCodes.Remove(code);
                main.Role = "main";
                me.Role = "copy";
                me.MainId = main.Id;
                return Ok(Replica(a, me));
            }

            case "swap":
            {
                // From the main PC with the duplicate to promote, or from a duplicate taking over.
                Device? copy, main;
                if (Long(b, "copy_id") is { } id) { main = me; a.Devices.TryGetValue(id, out copy); }
                else { copy = me; a.Devices.TryGetValue(me.MainId, out main); }
                if (copy is not { Role: "copy" } || main is null || copy.MainId != main.Id)
                    return Err(400, "These two PCs are not a main PC and its duplicate.");
                foreach (var other in CopiesOf(a, main).ToList()) other.MainId = copy.Id;
                copy.Role = "main"; copy.MainId = 0;
                main.Role = "copy"; main.MainId = copy.Id;
                return Ok(Replica(a, me));
            }

            case "unlink":
            {
                // A duplicate leaves its main PC; a main PC drops one duplicate, or all without copy_id.
                var copies = me.Role == "copy" ? new List<Device> { me }
                           : Long(b, "copy_id") is { } id ? CopiesOf(a, me).Where(c => c.Id == id).ToList()
                           : CopiesOf(a, me).ToList();
                foreach (var c in copies)
                {
                    var m = a.Devices.GetValueOrDefault(c.MainId);
                    c.Role = "none"; c.MainId = 0; c.Synced = c.Total = null; c.Status = null;
                    if (m != null && !CopiesOf(a, m).Any()) m.Role = "none";
                }
                return Ok();
            }

            case "report":
                me.Synced = Long(b, "synced");
                me.Total = Long(b, "total");
                me.Status = b.TryGetProperty("status", out var s) ? s.Clone() : null;
                return Ok();

            case "remove_stray_pairing":
                a.Pairings.Remove((Long(b, "pc_id") ?? 0, Long(b, "phone_id") ?? 0));
                return Ok();

            default:
                return BadAction();
        }
    }
}
