// TEST-ONLY controls of the website stand-in, under /test/. They stand in for what a phone, a link's
// visitor or the account's owner does on the website (a phone confirming a QR sign-in, a phone pairing
// with a code, buying a plan, removing a device, a viewer asking a PC for its remote desktop,
// publishing a release, a device calling the website through a PC's hotspot, a phone switching
// encryption and handing a PC its key, a phone's remote-access session and its sealed requests, the
// owner assigning relays, a browser opening a share link, reading a phone's wake-ups). The real
// website has no such endpoints; the program never calls them, only tests do.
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
            a.HotspotClients.Add(new HotspotClient(Long(b, "pc_id") ?? 0, Str(b, "ip") ?? "", Strings(b, "addresses"), True(b, "already_authorized")));
            return Ok();
        });

        // The owner's phone switches encryption on or off, or to phone unlock: {enabled, phone_unlock, pc_id?, key?}.
        // With pc_id it hands the website that PC's key (base64), or without key takes it back.
        Control("set_encryption", b =>
        {
            var pc = Long(b, "pc_id");
            if (pc != null && !a.Devices.ContainsKey(pc.Value)) return Err(404, "No such device.");
            a.Encrypted = True(b, "enabled");
            a.PhoneUnlock = True(b, "phone_unlock");
            if (pc != null && Str(b, "key") is { } key) a.PcKeys[pc.Value] = key;
            else if (pc != null) a.PcKeys.Remove(pc.Value);
            return Ok();
        });

        // A paired phone offers a remote-access session to a PC: {phone_id, pc_id, sdp, sig, kx?, candidates?}. Gives {session}.
        Control("rtc_offer", b =>
        {
            long phone = Long(b, "phone_id") ?? 0, pc = Long(b, "pc_id") ?? 0;
            if (!a.Pairings.Contains((pc, phone))) return Err(404, "That phone is not paired with that PC.");
            var s = new PcLinkSession { Id = a.PcLinks.Count + 1, CallerId = phone, ServerId = pc, Offer = Str(b, "sdp") ?? "", OfferSig = Str(b, "sig"), OfferKx = Str(b, "kx") };
            s.CallerCandidates.AddRange(Strings(b, "candidates"));
            a.PcLinks[s.Id] = s;
            return Ok(new { session = s.Id });
        });

        // The phone reads what the PC sent back: {session}. Gives {answer: {sdp, sig, kx} or null, candidates, closed}.
        Control("rtc_state", b =>
        {
            if (!a.PcLinks.TryGetValue(Long(b, "session") ?? 0, out var s)) return Err(404, "No such session.");
            return Ok(new { answer = s.Answer == null ? null : new { sdp = s.Answer, sig = s.AnswerSig, kx = s.AnswerKx }, candidates = s.ServerCandidates, closed = s.Closed });
        });

        // The phone hands in a request sealed with its session's fallback key, which the PC's poll returns
        // as an http_job: {session, req_id, enc_b64}. Gives {id}. A closed session takes none.
        Control("rtc_request", b =>
        {
            if (!a.PcLinks.TryGetValue(Long(b, "session") ?? 0, out var s) || s.Closed) return Err(404, "No such open session.");
            var job = new HttpJob { Id = a.HttpJobs.Count + 1, Session = s.Id, PcId = s.ServerId, ReqId = Long(b, "req_id") ?? 0, Enc = Str(b, "enc_b64") ?? "" };
            a.HttpJobs[job.Id] = job;
            return Ok(new { id = job.Id });
        });

        // The phone reads the PC's http_result: {id}. Gives {enc_b64, error}, both null until the PC answered.
        Control("rtc_result", b => a.HttpJobs.TryGetValue(Long(b, "id") ?? 0, out var job)
            ? Ok(new { enc_b64 = job.Result, error = job.Error }) : Err(404, "No such request."));

        // The owner assigns a PC its relays, which its poll returns when it asks for them: {pc_id, relays: [{host, port, pin, token}]}.
        Control("assign_relays", b =>
        {
            if (Long(b, "pc_id") is not { } id || !a.Devices.TryGetValue(id, out var pc)) return Err(404, "No such device.");
            pc.Relays = Items(b, "relays").Select(r => (Str(r, "host") ?? "", (int)(Long(r, "port") ?? 0), Str(r, "pin") ?? "", Str(r, "token") ?? "")).ToList();
            return Ok();
        });

        // A visitor's browser opens a share link: {share_id, sdp, candidates?}. Gives {sid}. Of the PCs that can
        // serve the link (the one that registered it while it runs, the duplicates that hold it), the one heard from last takes it.
        Control("share_visit", b =>
        {
            var id = Str(b, "share_id") ?? "";
            var pc = a.Devices.Values.Where(d => a.Shares.TryGetValue(id, out var s) && s.Pc == d.Id && s.ExpiresUtc > DateTime.UtcNow || d.Held.Contains(id))
                .MaxBy(d => d.LastSeenUtc);
            if (pc == null) return Err(404, "No PC serves that link.");
            var g = new ShareGuest { Sid = Account.NewSecret(), ShareId = id, PcId = pc.Id, Offer = Str(b, "sdp") ?? "" };
            g.VisitorCandidates.AddRange(Strings(b, "candidates"));
            a.Guests[g.Sid] = g;
            return Ok(new { sid = g.Sid });
        });

        // The visitor reads what the PC sent back: {sid}. Gives {answer, candidates, closed}.
        Control("share_state", b => a.Guests.TryGetValue(Str(b, "sid") ?? "", out var g)
            ? Ok(new { answer = g.Answer, candidates = g.PcCandidates, closed = g.Closed }) : Err(404, "No such visitor."));

        // The wake-ups PCs asked for a phone: {phone_id}. Gives {wakes: [{pc_id, at}]}.
        Control("wakes", b => Long(b, "phone_id") is { } id && a.Devices.TryGetValue(id, out var phone)
            ? Ok(new { wakes = phone.Wakes.Select(w => new { pc_id = w.Pc, at = w.AtUtc.ToString("o") }) }) : Err(404, "No such device."));
    }
}
