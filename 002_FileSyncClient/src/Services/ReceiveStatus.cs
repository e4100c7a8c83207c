/*
 * Seven outcomes numbered from zero, so an unset value reads as Complete.
 */
namespace FileSyncClient.Services;

public enum ReceiveStatus
{
    Complete,
    AlreadyHave,
    Partial,
    OffsetMismatch,
    HashMismatch,
    NoSpace,
    Locked,
}
