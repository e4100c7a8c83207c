namespace FileSyncClient.Services.Faces;

/// <summary>The face recognition settings of one user.</summary>
public sealed record FaceSettings(
    bool Enabled,
    int AskLevel,
    long ScanSeq,
    long Rev);

/// <summary>A person the scanner has grouped faces into.</summary>
public sealed record PersonRow(
    long Id,
    string Name,
    int Photos,
    long CoverFace); // a face of theirs, shown to tell them apart

/// <summary>A face the user is asked to name, with whom it may be.</summary>
public sealed record QuestionRow(
    long FaceId,
    string Hash,
    long PersonId,
    string PersonName,
    long PersonCover); // a face of theirs, so the user sees who it is compared against
