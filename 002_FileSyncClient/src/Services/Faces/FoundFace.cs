namespace FileSyncClient.Services.Faces;

/// <summary>Felismert arc: doboz, pontszám és ujjlenyomat.</summary>
public sealed class FoundFace
{
    public float Score;
    public bool Good;
    public float X, Y, W, H;
    /// <summary>
    /// Defaults to an empty array, so it is never null unless it is set that way.
    /// </summary>
    public float[] Fingerprint { get; init; } = Array.Empty<float>();
}
