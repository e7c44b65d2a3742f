namespace QuasaZo.Reporting;

/// <summary>
/// The current crawl against the previous snapshot: each delta is current minus previous, and
/// the finding lists hold what appeared and what went away.
/// </summary>
public sealed record SnapshotDiff(
    int DeltaTotalPages,
    int DeltaErrors,
    int DeltaWarnings,
    int DeltaInfo,
    int DeltaClean,
    IReadOnlyList<SerializedFinding> NewFindings,
    IReadOnlyList<SerializedFinding> ResolvedFindings);
