/*
 * Immutable record holding one conversation's identity, optional title and user, last message and
 * unread count.
 */
namespace FileSyncClient.Services;

public record ChatConversation(string Id, string Type, string? Title, long? UserId, ChatMessage Last, int Unread);
