// Temporary, replaced at merge: NetBench.cs (NetBenchHost) needs FsuConnection, which needs
// issue 7's FsuWire.Open. Until then the network benchmark routes answer that there is no such test.
namespace FileSyncClient.Services;

public static class NetBenchHost
{
    public static Task<object> PrepareAsync() => Task.FromResult<object>(new { });
    public static object? Run(string id, string peer) => null;
    public static object? RunFsu(string id, string peer) => null;
    public static object? Result(string id) => null;
}
