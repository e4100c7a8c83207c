/*
 * Six states numbered from zero in declaration order, so New is the default.
 */
namespace FileSyncClient.Services;

public enum NativeState
{
    New,
    Connecting,
    Connected,
    Disconnected,
    Failed,
    Closed,
}
