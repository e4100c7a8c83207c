// Stand-in for the website's API endpoints ({ApiBaseUrl}/api/*.php): sign-in, phone pairing, the
// heartbeat, the plan, duplicate PCs, keys, remote-access signalling, the link between two PCs,
// share links, the hotspot's clients and the release check. Only the endpoints and actions the
// program calls, answered in the shapes it reads.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebsiteStandIn;

public static partial class Website
{
    /// <summary>
    /// Every endpoint goes through Post with the one shared Account; the third argument is true
    /// exactly for the handlers that read the calling device as me and dereference it with !, while
    /// the sign-in endpoints pass false and ignore it.
    /// </summary>
    static void MapApi(WebApplication app, Account a)
    {
        // ---- sign-in ---------------------------------------------------------------------------

        Post(app, a, "login.php", false, (b, _) =>
        {
            // The email is trimmed and compared without case, and the password must match exactly;
            // a refusal is 403 with the code wrong_password, which the client reports as
            // ApiException.Code.
            if (!RightPassword(a, Str(b, "email"), Str(b, "password")))
                return Err(403, "Wrong email or password.", "wrong_password");
            // Each successful login adds a new device, even from a PC that signed in before;
            // missing fields fall back to "PC", "windows" and an empty public key, while the
            // hardware id may stay null.
            var d = a.AddDevice(Str(b, "device_name") ?? "PC", Str(b, "device_type") ?? "windows",
                Str(b, "public_key") ?? "", Str(b, "hardware_id"));
            // Login gives the same fields as an approved link poll, so both ways of signing in
            // leave the client with a device id and token.
            return Ok(Login(a, d));
        });

        // Google is always reported as disabled here, so google_login.php below is the only answer
        // the client gets if it tries anyway.
        Post(app, a, "auth_options.php", false, (_, _) =>
            Ok(new { google = new { enabled = false, desktop_client_id = "" } }));

        // Google is a sign-in service that is not rebuilt here.
        Post(app, a, "google_login.php", false, (_, _) =>
            Err(400, "Sign-in with Google is not available on this stand-in website. Use email and password, or a phone.", "google_unavailable"));

        // A sign-in by phone QR: start makes a request, an approval made outside this endpoint
        // marks it, and the PC polls with the secret until its state changes.
        Post(app, a, "link.php", false, (b, _) =>
        {
            var action = Str(b, "action");
            if (action == "start")
            {
                // The request lives five minutes, matching the 300 seconds returned; change both
                // together.
                var link = new LinkRequest
                {
                    Code = Account.NewCode(), Secret = Account.NewSecret(), ExpiresUtc = DateTime.UtcNow.AddMinutes(5),
                    DeviceName = Str(b, "device_name") ?? "PC", PublicKey = Str(b, "public_key") ?? "",
                    HardwareId = Str(b, "hardware_id"), Profile = True(b, "profile"),
                };
                // Requests are keyed by the secret, not the shown code, so only the PC that
                // started one can poll or cancel it.
                a.Links[link.Secret] = link;
                return Ok(new { code = link.Code, secret = link.Secret, expires_in_seconds = 300 });
            }
            // Every action other than start needs a known secret; anything else is a 404 with
            // unknown_link.
            if (Str(b, "secret") is not { } secret || !a.Links.TryGetValue(secret, out var l))
                return Err(404, "That sign-in code is not known.", "unknown_link");
            // Cancel marks the request whatever its state, so a later poll returns "cancelled"
            // even after an approval.
            if (action == "cancel") { l.State = "cancelled"; return Ok(); }
            if (action != "poll") return BadAction();
            // Expiry is worked out at poll time and never stored: a pending request polled six
            // minutes after start answers "expired" but stays "pending", and one approved in time
            // stays "approved" past its expiry.
            var state = l.State == "pending" && DateTime.UtcNow > l.ExpiresUtc ? "expired" : l.State;
            // Every state but approved returns the state alone, with no token.
            if (state != "approved") return Ok(new { state });
            // A profile request returns only who the owner is and signs in no device.
            if (l.Profile)
                return Ok(new { state, profile = true, user_id = a.UserId, user_name = a.UserName, email = a.Email });
            // Relies on Device having been set when a non-profile request was approved.
            var d = l.Device!;
            return Ok(new { state, device_id = d.Id, user_id = a.UserId, user_name = a.UserName, device_token = d.Token });
        });

        // Checks the credentials without adding a device, unlike login.php.
        Post(app, a, "check_login.php", false, (b, _) =>
            RightPassword(a, Str(b, "email"), Str(b, "password"))
                ? Ok(new { user_id = a.UserId, user_name = a.UserName, email = a.Email })
                : Err(403, "Wrong email or password.", "wrong_password"));

        // A wrong password is 403, not 401: 401 would tell the program the device was removed.
        Post(app, a, "verify_password.php", true, (b, _) =>
            Str(b, "password") == a.Password ? Ok() : Err(403, "That password is not right.", "wrong_password"));

        // Both actions change the account in place; any other action is bad_action.
        Post(app, a, "account.php", true, (b, _) =>
        {
            switch (Str(b, "action"))
            {
                case "set_password":
                    // A null or empty new password is refused before anything changes.
                    if (string.IsNullOrEmpty(Str(b, "new"))) return Err(400, "Enter a password.");
                    a.Password = Str(b, "new")!;
                    return Ok();
                // An unknown device id is a 404; a missing name keeps the current one.
                case "rename_device":
                    if (Long(b, "device_id") is not { } id || !a.Devices.TryGetValue(id, out var d))
                        return Err(404, "No such device on the account.");
                    d.Name = Str(b, "name") ?? d.Name;
                    return Ok();
                default: return BadAction();
            }
        });

        // Status is true only once consent is answered with true; a ConsentAccepted still null
        // counts as not accepted.
        Post(app, a, "consent.php", true, (b, _) => Str(b, "action") switch
        {
            "status" => Ok(new { accepted = a.ConsentAccepted == true }),
            "answer" => Answer(() => a.ConsentAccepted = True(b, "accepted")),
            _ => BadAction(),
        });

        // ---- phones ----------------------------------------------------------------------------

        Post(app, a, "pair.php", true, (b, me) =>
        {
            // Pair codes map to the PC that made them and last ten minutes, matching the 600
            // seconds returned.
            switch (Str(b, "action"))
            {
                case "create":
                    var code = Account.NewCode();
                    a.PairCodes[code] = (me!.Id, DateTime.UtcNow.AddMinutes(10));
                    return Ok(new { code, expires_in_seconds = 600 });
                // Pairings are (PC id, phone id) pairs; a missing phone_id becomes 0, and removing
                // a pair that does not exist still answers Ok.
                case "unpair":
                    a.Pairings.Remove((me!.Id, Long(b, "phone_id") ?? 0));
                    return Ok();
                default: return BadAction();
            }
        });

        // Returns the subset of the asked ids paired with this PC, in the order asked.
        Post(app, a, "pairing_check.php", true, (b, me) =>
        {
            // Entries that are not 64-bit integers are skipped rather than refused.
            var asked = Items(b, "phone_ids").Where(x => x.TryGetInt64(out _)).Select(x => x.GetInt64());
            return Ok(new { paired = asked.Where(id => a.Pairings.Contains((me!.Id, id))).ToList() });
        });

        // Besides keeping the PC's LAN addresses, the heartbeat gives its paired phones, their
        // plans, the entitlements, the site's clock, the duplicate-PC state and the peers in one
        // answer.
        Post(app, a, "heartbeat.php", true, (b, me) =>
        {
            // The list is replaced only when lan_hosts is an array; omitting it keeps the last
            // list, and null or empty entries are dropped.
            if (b.ValueKind == JsonValueKind.Object && b.TryGetProperty("lan_hosts", out var hosts) && hosts.ValueKind == JsonValueKind.Array)
                me!.LanHosts = hosts.EnumerateArray().Select(h => h.GetString() ?? "").Where(h => h != "").ToList();
            return Ok(new
            {
                device = new { id = me!.Id, user_id = a.UserId },
                paired = PairedWith(a, me).Select(p => new
                    { id = p.Id, name = p.Name, type = p.Type, user_id = a.UserId, user_name = a.UserName, public_key = p.PublicKey }),
                phones = PhonePlans(a, me),
                entitlements = a.Plan.Entitlements(),
                server_time = DateTime.UtcNow.ToString("o"),
                replica = Replica(a, me),
                peers = Peers(a, me),
            });
        });

        // The stand-in has no push service: each wake-up is kept for its phone (/test/wakes reads them), never sent.
        Post(app, a, "push.php", true, (b, me) =>
        {
            // Only wake_phone is handled; a missing phone_id becomes 0 and fails the pairing
            // check.
            if (Str(b, "action") != "wake_phone") return BadAction();
            long phoneId = Long(b, "phone_id") ?? 0;
            // The pairing is checked before Devices is indexed, so a phone of another PC is
            // refused with 404.
            if (!a.Pairings.Contains((me!.Id, phoneId))) return Err(404, "That phone is not paired with this PC.");
            a.Devices[phoneId].Wakes.Add((me.Id, DateTime.UtcNow));
            return Ok(new { result = "kept: the stand-in website has no push service" });
        });

        // ---- plan and keys ---------------------------------------------------------------------

        Post(app, a, "plan.php", true, (_, me) =>
            Ok(new { entitlements = a.Plan.Entitlements(), phones = PhonePlans(a, me!), server_time = DateTime.UtcNow.ToString("o") }));

        // The owner's encryption as their phone set it (/test/set_encryption), with the key handed for this PC, if any.
        Post(app, a, "keys.php", true, (b, me) => Str(b, "action") == "pc_state"
            ? Ok(new { users = new[] { new { user_id = a.UserId, enabled = a.Encrypted, phone_unlock = a.PhoneUnlock, key = a.PcKeys.GetValueOrDefault(me!.Id) } } })
            : BadAction());

        // ---- the duplicate PC ------------------------------------------------------------------

        Post(app, a, "replica.php", true, (b, me) => ReplicaCall(a, b, me!));

        // remote.php and replica.php both hand their body and caller to their own call methods.
        Post(app, a, "remote.php", true, (b, me) => RemoteCall(a, b, me!));

        // ---- remote access and share links: another PC's or a phone's sessions, and visitors (PcLink.cs) ----

        Post(app, a, "rtc.php", true, (b, me) => RtcCall(a, b, me!));

        // The server id comes from the route; one that is not a number is passed as 0.
        Post(app, a, "cloud/servers/{id}/invite", true, (b, me, ctx) =>
            PcLinkCall(a, long.TryParse(ctx.Request.RouteValues["id"]?.ToString(), out var id) ? id : 0, b, me!));

        // Tuning always answers the same version with no values.
        Post(app, a, "tuning.php", true, (_, _) => Ok(new { version = "stand-in-1", refresh_hours = 24, values = new { } }));

        // share.php is worked by ShareCall below.
        Post(app, a, "share.php", true, (b, me) => ShareCall(a, b, me!));

        // ---- the PC's hotspot: the account's devices that called the website through it ----------

        Post(app, a, "hotspot.php", true, (b, me) => Str(b, "action") == "clients"
            ? Ok(new { clients = a.HotspotClients.Where(c => c.PcId == me!.Id)
                .Select(c => new { ip = c.Ip, addresses = c.Addresses, already_authorized = c.AlreadyAuthorized }).ToList() })
            : BadAction());

        // ---- updates: AppUpdate asks with a plain GET ------------------------------------------

        // The release a test published, named by a url without a host (taken on the site's own address).
        app.MapGet("/api/release_latest.php", () =>
        {
            // Read under the account's lock; the url carries the version that the download route
            // below compares, so once a newer release is published an older url answers 404.
            lock (a.Lock)
                return a.Release is { } r
                    ? Ok(new { available = true, version = r.Version, url = $"/downloads/FileSync-Setup-{r.Version}.exe" })
                    : Ok(new { available = false });
        });

        // Only the version of the current release is served; any other name is a 404.
        app.MapGet("/downloads/FileSync-Setup-{version}.exe", (string version) =>
        {
            lock (a.Lock)
                return a.Release is { } r && r.Version == version
                    ? Results.Bytes(r.Bytes, "application/octet-stream")
                    : Err(404, "No such release.");
        });
    }

    /// <summary>share.php: the links a PC registers or a duplicate holds, and a link's visitors as the PC answers them.</summary>
    static IResult ShareCall(Account a, JsonElement b, Device me)
    {
        // A visitor is found by sid only when it belongs to the calling PC; a missing sid looks up
        // the empty key, and another PC's visitor is treated as unknown.
        ShareGuest? Mine() => a.Guests.TryGetValue(Str(b, "sid") ?? "", out var g) && g.PcId == me.Id ? g : null;

        switch (Str(b, "action"))
        {
            case "register":
                // The share id must be a non-empty string.
                if (Str(b, "share_id") is not { Length: > 0 } id) return Err(400, "No share_id.");
                // A missing minutes gives an expiry of now; registering an id again replaces its
                // owner and expiry.
                a.Shares[id] = (me.Id, DateTime.UtcNow.AddMinutes(Long(b, "minutes") ?? 0));
                return Ok();
            case "revoke":
                // Revoking an unknown or missing id still answers Ok.
                a.Shares.Remove(Str(b, "share_id") ?? "");
                return Ok();
            case "hold":
                // Hold replaces the whole list of ids the PC holds instead of adding to it.
                me.Held = Strings(b, "share_ids");
                return Ok();
            case "answer":
                if (Mine() is not { } answered) return Err(404, "No such visitor.");
                // A second answer overwrites the first.
                answered.Answer = Str(b, "sdp");
                return Ok();
            case "candidate":
                if (Mine() is not { } guest) return Err(404, "No such visitor.");
                guest.PcCandidates.Add(Str(b, "candidate") ?? "");
                return Ok();
            case "candidates":
                // Returns the visitor's candidates after the count given in after (0 when
                // missing), so repeated polls can ask only for new ones.
                return Mine() is { } polled ? Ok(new { candidates = Since(polled.VisitorCandidates, Long(b, "after") ?? 0) }) : Err(404, "No such visitor.");
            case "close":
                // Closing is Ok even for an unknown visitor, and closing twice changes nothing.
                if (Mine() is { } closed) closed.Closed = true;
                return Ok();
            default: return BadAction();
        }
    }

    /// <summary>
    /// Shared by login.php and check_login.php so both accept exactly the same credentials.
    /// </summary>
    static bool RightPassword(Account a, string? email, string? password) =>
        string.Equals(email?.Trim(), a.Email, StringComparison.OrdinalIgnoreCase) && password == a.Password;

    static object Login(Account a, Device d) =>
        new { device_id = d.Id, user_id = a.UserId, user_name = a.UserName, device_token = d.Token };

    static IResult BadAction() => Err(400, "Unknown action.", "bad_action");

    /// <summary>
    /// Runs the change before answering Ok, so a switch arm can both set a value and give a result.
    /// </summary>
    static IResult Answer(Action change) { change(); return Ok(); }

    /// <summary>
    /// Ordered by id so the heartbeat lists the phones in a stable order.
    /// </summary>
    static IEnumerable<Device> PairedWith(Account a, Device pc) =>
        a.Devices.Values.Where(p => a.Pairings.Contains((pc.Id, p.Id))).OrderBy(p => p.Id);

    /// <summary>Each paired phone's plan, as PlanState reads "phones": the account's plan.</summary>
    static object PhonePlans(Account a, Device pc) =>
        PairedWith(a, pc).Select(p => new { id = p.Id, user_id = a.UserId, features = a.Plan.Features }).ToList();
}
