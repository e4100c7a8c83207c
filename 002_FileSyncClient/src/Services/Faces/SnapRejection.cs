/*
 * Holds a face id and a person id as an immutable record whose equality compares both values.
 */
namespace FileSyncClient.Services.Faces;

public sealed record SnapRejection(long FaceId, long PersonId);
