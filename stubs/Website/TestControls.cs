// TEST-ONLY controls of the website stand-in, under /test/. They stand in for what a phone or the
// account's owner does on the website (a phone confirming a QR sign-in, a phone pairing with a code,
// buying a plan, removing a device, a viewer asking a PC for its remote desktop, publishing a
// release, a device calling the website through a PC's hotspot). The real website
// has no such endpoints; the program never calls them, only tests do.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebsiteStandIn;

public static partial class Website
{
    static void MapTestControls(WebApplication app, Account a)
    {
        void Control(string name, Func<JsonElement, IResult> handler) =>
            app.MapPost("/test/" + name, async (HttpContext ctx) =>
            {
                var body = await Body(ctx);
                lock (a.Lock) return handler(body);
            });

        // A signed-in phone confirms the code shown in the PC's QR: {code}.
        Control("link_confirm", b =>
        {
            var link = a.Links.Values.FirstOrDefault(l => l.Code == Str(b, "code") && l.State == "pending" && l.ExpiresUtc > DateTime.UtcNow);
            if (link == null) return Err(404, "No such pending sign-in code.");
            if (!link.Profile) link.Device = a.AddDevice(link.DeviceName, "windows", link.PublicKey, link.HardwareId);
            link.State = "approved";
            return Ok();
        });

        // A phone of the account pairs with a PC's code: {code, name, public_key}. Gives {phone_id, device_token}.
        Control("pair_phone", b =>
        {
            if (Str(b, "code") is not { } code || !a.PairCodes.TryGetValue(code, out var c) || c.ExpiresUtc < DateTime.UtcNow)
                return Err(404, "No such pairing code.");
            a.PairCodes.Remove(code);
            var phone = a.AddDevice(Str(b, "name") ?? "Phone", "android", Str(b, "public_key") ?? "", null);
            a.Pairings.Add((c.Pc, phone.Id));
            return Ok(new { phone_id = phone.Id, device_token = phone.Token });
        });

        // The owner buys a plan: {tier, features: {name: number}, ends_at?}.
        Control("set_plan", b =>
        {
            var features = b.TryGetProperty("features", out var f) && f.ValueKind == JsonValueKind.Object
                ? f.EnumerateObject().Where(p => p.Value.TryGetInt32(out _)).ToDictionary(p => p.Name, p => p.Value.GetInt32())
                : new Dictionary<string, int>();
            DateTime? ends = Str(b, "ends_at") is { } e ? DateTime.Parse(e, null, System.Globalization.DateTimeStyles.RoundtripKind) : null;
            a.Plan = new Plan(Str(b, "tier") ?? "Paid", features, ends);
            return Ok();
        });

        // The owner removes a device from the account on the website: {device_id}. Its token stops working.
        Control("revoke_token", b =>
        {
            if (Long(b, "device_id") is not { } id || !a.Devices.TryGetValue(id, out var d)) return Err(404, "No such device.");
            d.Token = "";
            return Ok();
        });

        // A viewer offers a remote-desktop session to a PC: {host_id, sdp, who?, fingerprint?}. Gives {sid}.
        Control("remote_offer", b =>
        {
            if (Long(b, "host_id") is not { } id || !a.Devices.ContainsKey(id)) return Err(404, "No such device.");
            var s = new RemoteSession { Sid = Account.NewSecret(), HostId = id, Offer = Str(b, "sdp") ?? "", Who = Str(b, "who"), Fingerprint = Str(b, "fingerprint") };
            a.Remote[s.Sid] = s;
            return Ok(new { sid = s.Sid });
        });

        // The viewer reads what the PC sent back: {sid}. Gives {answer, candidates, closed, hosting}.
        Control("remote_state", b =>
        {
            if (!a.Remote.TryGetValue(Str(b, "sid") ?? "", out var s)) return Err(404, "No such session.");
            return Ok(new { answer = s.Answer, candidates = s.HostCandidates.Select(c => new { candidate = c.Candidate, mid = c.Mid }), closed = s.Closed, hosting = a.Devices[s.HostId].Hosting });
        });

        // The owner publishes a Windows release on the website: {version, bytes_b64}.
        Control("publish_release", b =>
        {
            if (Str(b, "version") is not { Length: > 0 } version) return Err(400, "No version.");
            a.Release = (version, Convert.FromBase64String(Str(b, "bytes_b64") ?? ""));
            return Ok();
        });

        // A device of the account calls the website through a PC's hotspot: {pc_id, ip, addresses, already_authorized}.
        Control("hotspot_client", b =>
        {
            var addresses = b.TryGetProperty("addresses", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
            a.HotspotClients.Add(new HotspotClient(Long(b, "pc_id") ?? 0, Str(b, "ip") ?? "", addresses, True(b, "already_authorized")));
            return Ok();
        });
    }
}
