// Stand-in for the website's remote-desktop signalling (remote.php), which relays a viewer's offer to
// a PC, and the PC's answer and candidates back. Only the actions the program's RemoteDesktopManager
// sends. Viewers are a test's own calls (TestControls.cs); they send no candidates of their own.
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace WebsiteStandIn;

public static partial class Website
{
    static IResult RemoteCall(Account a, JsonElement b, Device me)
    {
        RemoteSession? Mine() =>
            a.Remote.TryGetValue(Str(b, "sid") ?? "", out var s) && s.HostId == me.Id ? s : null;

        switch (Str(b, "action"))
        {
            case "poll":
                me.Hosting = true;
                var offers = Deliver(a.Remote.Values.Where(s => s.HostId == me.Id && !s.Delivered && !s.Closed), s => s.Delivered = true);
                return Ok(new
                {
                    offers = offers.Select(s => new { sid = s.Sid, sdp = s.Offer, who = s.Who, fingerprint = s.Fingerprint }),
                    candidates = Array.Empty<object>(),
                    ice_servers = Array.Empty<object>(),
                });
            case "answer":
                if (Mine() is not { } answered) return Err(404, "No such session.");
                answered.Answer = Str(b, "sdp");
                return Ok();
            case "candidate":
                if (Mine() is not { } session) return Err(404, "No such session.");
                session.HostCandidates.Add((Str(b, "candidate") ?? "", Str(b, "mid") ?? "0"));
                return Ok();
            case "close":
                if (Mine() is { } closed) closed.Closed = true;
                return Ok();
            case "withdraw":
                me.Hosting = false;
                return Ok();
            default: return BadAction();
        }
    }
}
