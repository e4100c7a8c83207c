// Temporary, replaced at merge: issue 7's helper brings RtcHost.cs into the build. Only the two
// signed texts PcRtcLink uses, exactly as RtcHost.cs has them.
using System.Text;

namespace FileSyncClient.Services;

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
