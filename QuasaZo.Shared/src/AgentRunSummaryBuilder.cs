/*
 * Turns a CrawlJobSummaryDto into the smaller AgentRunSummaryDto. Create copies the run's counts
 * and grade, and calls BuildDiffSummary only when the run has a diff. BuildDiffSummary copies the
 * diff totals and uses MapFindings to keep a capped number of new and resolved findings, each
 * given a shortened fix hint and a docs path from CheckCatalog.
 */
namespace QuasaZo.Shared;

/// <summary>Keeps agent list GETs small while still surfacing top regressions and backlog.</summary>
public static class AgentRunSummaryBuilder
{
    public const int DefaultMaxFindingsPerSide = 5;

    public const int FixHintMaxLength = 100;

    public static AgentRunSummaryDto Create(CrawlJobSummaryDto run, int maxFindingsPerSide = DefaultMaxFindingsPerSide)
    {
        ArgumentNullException.ThrowIfNull(run);

        return new AgentRunSummaryDto
        {
            JobId = run.JobId,
            SiteKey = run.SiteKey,
            Status = run.Status,
            TriggerKind = run.TriggerKind,
            SitemapUrl = run.Options.SitemapUrl,
            StartedAt = run.StartedAt,
            CompletedAt = run.CompletedAt,
            ErrorCount = run.ErrorCount,
            WarningCount = run.WarningCount,
            InfoCount = run.InfoCount,
            TotalPages = run.TotalPages ?? 0,
            SiteGrade = run.SiteGrade,
            Diff = run.RunDiff is null ? null : BuildDiffSummary(run, run.RunDiff, maxFindingsPerSide)
        };
    }

    private static AgentRunDiffSummaryDto BuildDiffSummary(
        CrawlJobSummaryDto run,
        CrawlRunDiffDto diff,
        int maxFindingsPerSide)
    {
        // This runs before the diff's DeployGrade is read below, so the copied grade is whatever
        // this call leaves on the diff.
        QuasaZoGradeEnricher.EnsureDeployGrade(
            diff,
            run.Status,
            run.TotalPages,
            run.PagesProcessed);

        // A negative limit becomes 0, which leaves both finding lists empty. The limit applies to
        // regressions and improvements separately, so the default allows up to 5 of each.
        var take = Math.Max(0, maxFindingsPerSide);

        return new AgentRunDiffSummaryDto
        {
            Headline = diff.Headline,
            ImpactSummary = string.IsNullOrWhiteSpace(diff.ImpactSummary) ? null : diff.ImpactSummary.Trim(),
            NewFindingCount = diff.NewFindingCount,
            ResolvedFindingCount = diff.ResolvedFindingCount,
            DeltaErrors = diff.DeltaErrors,
            DeltaWarnings = diff.DeltaWarnings,
            DeltaInfo = diff.DeltaInfo,
            BaselineJobId = diff.BaselineJobId,
            BaselineStartedAt = diff.BaselineStartedAt,
            BaselineErrorCount = diff.BaselineErrorCount,
            BaselineWarningCount = diff.BaselineWarningCount,
            DeployGrade = diff.DeployGrade,
            TopRegressions = MapFindings(diff.NewFindings, take),
            TopImprovements = MapFindings(diff.ResolvedFindings, take)
        };
    }

    private static List<AgentRunSummaryFindingDto> MapFindings(
        IReadOnlyList<CrawlDiffFindingDto> findings,
        int maxFindings)
    {
        // Keeps findings in the order the diff lists them. Nothing is sorted here, so "top" means
        // first.
        return findings
            .Take(maxFindings)
            .Select(f => new AgentRunSummaryFindingDto
            {
                Url = f.Url,
                Severity = f.Severity.ToString(),
                CheckName = f.CheckName,
                Message = f.Message,
                FixHint = TruncateFixHint(CheckCatalog.TypicalFixFor(f.CheckName)),
                DocsCheckPath = BuildDocsCheckPath(f.CheckName)
            })
            .ToList();
    }

    /// <summary>
    /// Uses the catalog entry's anchor when the check is known and otherwise the anchor
    /// CheckCatalog derives from the name, so both branches return a path.
    /// </summary>
    private static string BuildDocsCheckPath(string checkName)
    {
        if (CheckCatalog.TryGet(checkName, out var entry) && entry is not null)
        {
            return "/docs/checks#" + entry.DocsAnchor;
        }

        return "/docs/checks#" + CheckCatalog.DocsAnchorForCheck(checkName);
    }

    private static string? TruncateFixHint(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= FixHintMaxLength)
        {
            return text;
        }

        // Keeps 99 characters, trims trailing whitespace and appends a one-character ellipsis, so
        // a 150-character hint becomes at most 100 characters. Null, empty and hints of up to 100
        // characters pass through unchanged.
        return text[..(FixHintMaxLength - 1)].TrimEnd() + "…";
    }
}
