/*
 * Immutable record pairing a message id with its Convo, sender user and status text.
 */
namespace FileSyncClient.Services;

public record ChatDelivery(long MessageId, string Convo, long SenderUser, string Status);
