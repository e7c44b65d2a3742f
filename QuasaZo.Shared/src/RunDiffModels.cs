/*
 * Immutable records holding page diff results and baseline-versus-current path counts.
 */
using System.Collections.Generic;

namespace QuasaZo.Shared;

public sealed record PageDiffBuildResult(
    int TotalCount,
    IReadOnlyList<CrawlRunPageDiffDto> Pages);

/// <summary>
/// Tallies paths unique to either run or present in both.
/// </summary>
public sealed record PathAlignmentCoverage(
    int PathsOnlyInBaseline,
    int PathsOnlyInCurrent,
    int PathsMatched);
