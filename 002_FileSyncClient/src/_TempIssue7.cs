// Temporary, replaced at merge: NativeWebRtc.cs (brought into the build by issue 7) holds the real
// NativePeer, which implements TelriRio.Agent.IRtcPeer there. Only the constructor the remote
// desktop calls; the peer itself is never made here.
using System.Text;

namespace FileSyncClient.Services;


public static class NetBenchHost
{
    public static Task<object> PrepareAsync() => Task.FromResult<object>(new { });
    public static object? Run(string id, string peer) => null;
    public static object? RunFsu(string id, string peer) => null;
    public static object? Result(string id) => null;
}
public sealed class RtcHost
{
    public static byte[] OfferText(long pcId, string sdp)
        => Encoding.UTF8.GetBytes($"FileSync-RTC-offer\n{pcId}\n{sdp}");

    public static byte[] AnswerText(long session, long phoneId, string sdp)
        => Encoding.UTF8.GetBytes($"FileSync-RTC-answer\n{session}\n{phoneId}\n{sdp}");
}

// NetStats.cs (issue 7): only the two counters RtcTunnel adds to.
public static class NetStats
{
    private static long _phoneOut, _phoneIn;
    public static void PhoneSent(long bytes) => Interlocked.Add(ref _phoneOut, bytes);
    public static void PhoneReceived(long bytes) => Interlocked.Add(ref _phoneIn, bytes);
}
