/*
 * Immutable, value-compared snapshot of one user's conversion progress and running state.
 */
namespace FileSyncClient.Services;

public sealed record ConversionStatus(long UserId, bool ToEncrypted, int Total, int Done, int Failed, bool Running);
