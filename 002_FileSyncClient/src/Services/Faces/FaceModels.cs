/*
 * Records describing face data: single face boxes, summary counts, and a whole-state snapshot
 * built from lists of people, faces and rejections.
 */
using System.Collections.Generic;

namespace FileSyncClient.Services.Faces
{
    /// <summary>Face rectangle within an image.</summary>
    public sealed record FaceBox(string Hash, float X, float Y, float W, float H);

    /// <summary>Counts of people, questions and faces.</summary>
    public sealed record FaceTotals(int People, int Questions, int Faces);

    /// <summary>Whole-state snapshot of the face data.</summary>
    public sealed record FaceSnapshot(
        long UserId,
        bool Enabled,
        int AskLevel,
        long Rev,
        List<SnapPerson> People,
        List<SnapFace> Faces,
        List<SnapRejection> Rejections);

    /// <summary>
    /// Person entry listed in FaceSnapshot.People.
    /// </summary>
    public sealed record SnapPerson(long Id, string Name);

    /// <summary>
    /// Face entry listed in FaceSnapshot.Faces; record equality compares Fp by array reference, not
    /// by byte contents, and the nullable fields may hold no value.
    /// </summary>
    public sealed record SnapFace(
        long Id,
        string Hash,
        float X, float Y, float W, float H,
        float Score,
        byte[] Fp,
        bool Good,
        long? PersonId,
        bool Confirmed,
        long? CandPerson,
        double? CandSim,
        bool Skipped);
}
