// Stand-in for the website's rtc.php signalling: the calling PC's side at
// {ApiBaseUrl}/api/cloud/servers/{id}/invite (SignalingCall in MainWindow.Versions.cs, for PcRtcLink), and the
// other PC's side in rtc.php, where its RtcHost takes the offer as it takes a phone's. A phone's
// session (offer with its kx, the PC's answer with its own), the phone's sealed requests and the PC's
// results for them, share-link visitors (guests) and the relays the owner assigned ride the same poll;
// phones, visitors and the owner are a test's own calls (TestControls.cs).
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace WebsiteStandIn;

/// <summary>One PC's invitation to another PC of the account.</summary>
public sealed class PcLinkSession
{
    public long Id { get; init; }
    public long CallerId { get; init; }
    public long ServerId { get; init; }
    public string? Offer { get; set; }
    public string? OfferSig { get; set; }
    /// <summary>A phone's key-exchange half for the CGNAT fallback, and the PC's back.</summary>
    public string? OfferKx { get; set; }
    public string? AnswerKx { get; set; }
    /// <summary>Whether the other PC's rtc.php poll has collected the offer.</summary>
    public bool Delivered { get; set; }
    public string? Answer { get; set; }
    public string? AnswerSig { get; set; }
    public List<string> CallerCandidates { get; } = new();
    public List<string> ServerCandidates { get; } = new();
    public bool Closed { get; set; }
}

public static partial class Website
{
    /// <summary>What a poll hands over once: those not handed over yet, marked as handed over.</summary>
    static List<T> Deliver<T>(IEnumerable<T> pending, Action<T> delivered)
    {
        var list = pending.ToList();
        list.ForEach(delivered);
        return list;
    }

    /// <summary>Candidates with ids from 1, those after the id asked for.</summary>
    static object Since(List<string> list, long after) =>
        list.Select((c, i) => new { id = (long)i + 1, candidate = c }).Where(c => c.id > after).ToList();

    /// <summary>The calling PC: invite, offer, candidate, candidates (with the answer once there), close.</summary>
    static IResult PcLinkCall(Account a, long serverId, JsonElement b, Device me)
    {
        if (Str(b, "action") == "invite")
        {
            if (!a.Devices.TryGetValue(serverId, out var server) || server.Type != "windows" || server.Id == me.Id)
                return Err(404, "No such PC on the account.");
            var link = new PcLinkSession { Id = a.PcLinks.Count + 1, CallerId = me.Id, ServerId = serverId };
            a.PcLinks[link.Id] = link;
            return Ok(new { session = link.Id, ice_servers = Array.Empty<object>() });
        }
        if (!a.PcLinks.TryGetValue(Long(b, "session") ?? 0, out var s) || s.CallerId != me.Id || s.ServerId != serverId)
            return Err(404, "No such session.");
        switch (Str(b, "action"))
        {
            case "offer":
                s.Offer = Str(b, "sdp");
                s.OfferSig = Str(b, "sig");
                return Ok();
            case "candidate":
                s.CallerCandidates.Add(Str(b, "candidate") ?? "");
                return Ok();
            case "candidates":
                return Ok(new
                {
                    candidates = Since(s.ServerCandidates, Long(b, "after") ?? 0),
                    answer = s.Answer == null ? null : new { sdp = s.Answer, sig = s.AnswerSig },
                });
            case "close":
                s.Closed = true;
                return Ok();
            default: return BadAction();
        }
    }

    /// <summary>rtc.php for the PC offered a session: the offers, requests and visitors for it, and its answers, candidates and results back.</summary>
    static IResult RtcCall(Account a, JsonElement b, Device me)
    {
        PcLinkSession? Mine() =>
            a.PcLinks.TryGetValue(Long(b, "session") ?? 0, out var s) && s.ServerId == me.Id ? s : null;

        switch (Str(b, "action"))
        {
            case "poll":
                var offers = Deliver(a.PcLinks.Values.Where(s => s.ServerId == me.Id && s.Offer != null && !s.Delivered && !s.Closed), s => s.Delivered = true);
                var jobs = Deliver(a.HttpJobs.Values.Where(j => j.PcId == me.Id && !j.Delivered), j => j.Delivered = true);
                var guests = Deliver(a.Guests.Values.Where(g => g.PcId == me.Id && !g.Delivered && !g.Closed), g => g.Delivered = true);
                return Ok(new
                {
                    sessions = offers.Select(s => new { session = s.Id, phone_id = s.CallerId, sdp = s.Offer, sig = s.OfferSig, kx = s.OfferKx }).ToList(),
                    http_jobs = jobs.Select(j => new { id = j.Id, req_id = j.ReqId, session = j.Session, enc_b64 = j.Enc }).ToList(),
                    guests = guests.Select(g => new { sid = g.Sid, share_id = g.ShareId, sdp = g.Offer }).ToList(),
                    relays = (True(b, "use_relays") ? me.Relays : new()).Select(r => new { host = r.Host, port = r.Port, pin = r.Pin, token = r.Token }).ToList(),
                    ice_servers = Array.Empty<object>(),
                });
            case "answer":
                if (Mine() is { } answered) { answered.Answer = Str(b, "sdp"); answered.AnswerSig = Str(b, "sig"); answered.AnswerKx = Str(b, "kx"); }
                return Ok();
            case "candidate":
                Mine()?.ServerCandidates.Add(Str(b, "candidate") ?? "");
                return Ok();
            case "candidates":
                return Ok(new { candidates = Mine() is { } session ? Since(session.CallerCandidates, Long(b, "after") ?? 0) : new List<object>() });
            case "close":
                if (Mine() is { } closed) closed.Closed = true;
                return Ok();
            case "http_result":
                if (a.HttpJobs.TryGetValue(Long(b, "id") ?? 0, out var job) && job.PcId == me.Id) { job.Result = Str(b, "enc_b64"); job.Error = Str(b, "error"); }
                return Ok();
            default: return BadAction();
        }
    }
}
