/*
 * Three kinds numbered from zero in order, so FromPhone is the default.
 */
namespace FileSyncClient.Services;

public enum TransferKind
{
    FromPhone,
    ToPhone,
    Preparing,
}
