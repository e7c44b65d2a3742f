using System.Text.Json;

namespace QuasaZo.Shared;

/// <summary>
/// Serialized under <c>crawlCompletedRunDiff</c> when a crawl has a comparable prior completed run (same codebase, domain, and settings keys).
/// Counts exclude <see cref="QuasaZo.Shared.Domain.Contracts.QuasaZoErrorCodes"/> operational findings.
/// </summary>
public sealed record CrawlCompletedRunDiffPayload(
    int NewFindingCount,
    int ResolvedFindingCount,
    int DeltaErrors,
    int DeltaWarnings,
    string Headline,
    IReadOnlyList<CrawlCompletedFindingSnippet> TopNewFindings,
    int? BaselineErrorCount = null,
    int? BaselineWarningCount = null,
    int? BaselineInfoCount = null,
    int? BaselineFindingCount = null,
    IReadOnlyList<CrawlCompletedFindingSnippet>? TopResolvedFindings = null,
    /// <summary>CI-friendly grade derived from delta severity counts.</summary>
    QuasaZoGrade? DeployGrade = null);
