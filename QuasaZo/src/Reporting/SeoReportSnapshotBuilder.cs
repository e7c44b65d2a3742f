using System.Text.Json;
using QuasaZo.Models;

namespace QuasaZo.Reporting;

/// <summary>
/// Saves each crawl as a JSON snapshot next to its report and compares the next crawl with it,
/// so the report can show what changed since the previous run.
/// </summary>
public static class SeoReportSnapshotBuilder
{
    /// <summary>Snapshots of another format version are not compared (TryLoadAsync gives null).</summary>
    public const int FormatVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>"seo-report.html" gives "seo-report.snapshot.json" in the same folder.</summary>
    public static string GetSnapshotPath(string reportOutputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reportOutputPath);
        return Path.ChangeExtension(reportOutputPath, ".snapshot.json");
    }

    /// <summary>Null when there is no snapshot yet or it can't be read, so the run starts a baseline.</summary>
    public static async Task<SeoReportSnapshot?> TryLoadAsync(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            await using var stream = File.OpenRead(path);
            var snapshot = await JsonSerializer.DeserializeAsync<SeoReportSnapshot>(stream, JsonOptions).ConfigureAwait(false);
            return snapshot?.FormatVersion == FormatVersion ? snapshot : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public static SeoReportSnapshot FromCrawl(CrawlSummary summary, IReadOnlyList<PageResult> results)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(results);
        return new SeoReportSnapshot(
            FormatVersion,
            summary.CrawledAt,
            summary.SitemapUrl,
            summary.TotalPages,
            summary.ErrorCount,
            summary.WarningCount,
            summary.InfoCount,
            results.Count(r => r.Findings.Count == 0),
            results
                .SelectMany(r => r.Findings.Select(f => new SerializedFinding(
                    r.Url.AbsoluteUri, f.Severity.ToString(), f.CheckName, f.Message, f.Detail)))
                .ToList());
    }

    /// <summary>
    /// Null without a previous snapshot. Findings match on URL, severity, check, message and
    /// detail, so a finding whose text changed counts as one resolved and one new.
    /// </summary>
    public static SnapshotDiff? Compare(SeoReportSnapshot? previous, SeoReportSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (previous is null)
            return null;

        var before = previous.Findings.ToHashSet();
        var now = current.Findings.ToHashSet();
        return new SnapshotDiff(
            current.TotalPages - previous.TotalPages,
            current.ErrorCount - previous.ErrorCount,
            current.WarningCount - previous.WarningCount,
            current.InfoCount - previous.InfoCount,
            current.CleanCount - previous.CleanCount,
            current.Findings.Where(f => !before.Contains(f)).ToList(),
            previous.Findings.Where(f => !now.Contains(f)).ToList());
    }

    public static async Task SaveAsync(string path, SeoReportSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(snapshot);
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, snapshot, JsonOptions).ConfigureAwait(false);
    }
}
