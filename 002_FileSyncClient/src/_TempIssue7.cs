// Temporary, replaced at merge: NativeWebRtc.cs (brought into the build by issue 7) holds the real
// NativePeer, which implements TelriRio.Agent.IRtcPeer there. Only the constructor the remote
// desktop calls; the peer itself is never made here.
namespace FileSyncClient.Services;

public sealed class NativePeer : TelriRio.Agent.IRtcPeer
{
    public NativePeer(IEnumerable<string> iceServers, string? bindAddress = null) =>
        throw new PlatformNotSupportedException("NativeWebRtc.cs is not in this build yet.");

    public event Action<string, string>? LocalDescription;
    public event Action<string, string>? LocalCandidate;
    public event Action<TelriRio.Agent.IRtcChannel>? DataChannel;
    public void SetRemoteDescription(string sdp, string type) { }
    public void AddRemoteCandidate(string candidate, string mid) { }
    public void Dispose() { }
}

public static class NetBenchHost
{
    public static Task<object> PrepareAsync() => Task.FromResult<object>(new { });
    public static object? Run(string id, string peer) => null;
    public static object? RunFsu(string id, string peer) => null;
    public static object? Result(string id) => null;
}
