/*
 * Implements the work behind the cloud subcommands. RunAsync builds a QuasaZoApiClient over a
 * fresh HttpClient from the host and runs one operation delegate against it. It turns caught API,
 * HTTP, invalid-state and JSON failures into one stderr line with exit code 1. Each operation
 * makes one API call, then either serializes the returned DTO with WriteJson or renders it as a
 * table or key/value lines through the statically imported CloudCliFormatter helpers. The scan
 * start, get and cancel commands share WriteScan and JobPairs, while WaitForScanAsync repeats
 * GetScanAsync with the host's delay and clock until the scan ends or a deadline passes.
 */
using System.CommandLine;
using System.Globalization;
using System.Text.Json;
using QuasaZo.ApiClient;
using QuasaZo.Shared;
using static QuasaZo.Cli.CloudCliFormatter;

namespace QuasaZo.Cli;

/// <summary>
/// The cloud operations behind CloudCliCommands: each one calls the API once (scan wait polls) and
/// prints a table or key/value lines, or the raw DTO as JSON with --json so scripts get every field.
/// </summary>
internal static class CloudCliActions
{
    /// <summary>
    /// Shared wrapper for every cloud command: connection settings come from CloudCliGlobals, and
    /// any API or connection failure becomes one "Error: ..." line on stderr with exit code 1, so
    /// the operations only deal with the successful answer.
    /// </summary>
    public static async Task<int> RunAsync(
        CliAppHost host,
        CloudCliGlobals globals,
        ParseResult parseResult,
        Func<QuasaZoApiClient, bool, CancellationToken, Task<int>> operation,
        CancellationToken ct)
    {
        // Options and the --json flag are read before the try block, so a failure while resolving
        // them is not turned into an "Error:" line by the catch below.
        var options = globals.ResolveClientOptions(parseResult, host);
        var json = parseResult.GetValue(globals.Json);
        try
        {
            // The HttpClient lives only for this one operation and is disposed when the awaited
            // operation finishes or throws.
            using var http = host.CreateHttpClient();
            var client = new QuasaZoApiClient(http, options);
            return await operation(client, json, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is QuasaZoApiException or HttpRequestException or InvalidOperationException or JsonException)
        {
            // Only the four listed exception types are reported this way; any other exception,
            // including cancellation, leaves this method unhandled.
            host.Error.WriteLine($"Error: {ex.Message}");
            return 1;
        }
    }

    public static async Task<int> ListSitesAsync(QuasaZoApiClient client, bool json, TextWriter output, CancellationToken ct)
    {
        var sites = await client.ListSitesAsync(ct).ConfigureAwait(false);
        if (json)
        {
            WriteJson(output, sites);
            return 0;
        }

        // Row and Number keep every cell a plain string, so a site with 1234 runs prints "1234"
        // under RUNS.
        WriteTable(output, ["SITE", "RUNS"], sites.Select(s => Row(s.SiteKey, Number(s.JobCount))).ToList());
        return 0;
    }

    public static async Task<int> ListRunsAsync(
        QuasaZoApiClient client, string? site, int? limit, string? cursor, bool json, TextWriter output, CancellationToken ct)
    {
        var page = await client.ListRunsAsync(site, limit, cursor, ct).ConfigureAwait(false);
        if (json)
        {
            WriteJson(output, page);
            return 0;
        }

        WriteTable(
            output,
            ["RUN", "SITE", "STATUS", "STARTED", "PAGES", "ERRORS", "WARNINGS", "GRADE"],
            page.Items.Select(r => Row(
                r.JobId,
                r.SiteKey,
                r.Status.ToString(),
                FormatTimestamp(r.StartedAt),
                Number(r.TotalPages),
                Number(r.ErrorCount),
                Number(r.WarningCount),
                Grade(r.SiteGrade))).ToList());
        // The cursor line follows the table only when the page carries a non-empty next cursor.
        WriteNextCursor(output, page.NextCursor);
        return 0;
    }

    public static async Task<int> GetRunAsync(
        QuasaZoApiClient client, string? runId, bool includePages, bool json, TextWriter output, CancellationToken ct)
    {
        // includePages is passed through to the API, so Pages may come back null when it is false;
        // the page table below treats null as an empty list.
        var run = await client.GetRunAsync(runId!, includePages, ct).ConfigureAwait(false);
        if (json)
        {
            WriteJson(output, run);
            return 0;
        }

        // JobPairs accepts the full run because CrawlJobDto derives from CrawlJobSummaryDto.
        WriteKeyValues(output, JobPairs(run));
        if (includePages)
        {
            output.WriteLine();
            WriteTable(
                output,
                ["URL", "STATUS", "FINDINGS", "TITLE"],
                (run.Pages ?? []).Select(p => Row(
                    p.Url,
                    Number(p.StatusCode),
                    Number(p.Findings.Count),
                    Truncate(p.Title, 50))).ToList());
        }

        return 0;
    }

    public static async Task<int> GetRunSummaryAsync(
        QuasaZoApiClient client, string? runId, int? limit, bool json, TextWriter output, CancellationToken ct)
    {
        var summary = await client.GetRunSummaryAsync(runId!, limit, ct).ConfigureAwait(false);
        if (json)
        {
            WriteJson(output, summary);
            return 0;
        }

        // Nullable text fields print as empty strings, so every key still appears, in a fixed
        // order.
        WriteKeyValues(output,
        [
            ("Run", summary.JobId),
            ("Site", summary.SiteKey ?? ""),
            ("Status", summary.Status.ToString()),
            ("Sitemap", summary.SitemapUrl ?? ""),
            ("Started", FormatTimestamp(summary.StartedAt)),
            ("Completed", FormatTimestamp(summary.CompletedAt)),
            ("Pages", Number(summary.TotalPages)),
            ("Errors", Number(summary.ErrorCount)),
            ("Warnings", Number(summary.WarningCount)),
            ("Info", Number(summary.InfoCount)),
            ("Site grade", Grade(summary.SiteGrade)),
        ]);

        var diff = summary.Diff;
        // A run without a diff still exits 0; this message replaces both the diff block and the
        // regression and improvement tables.
        if (diff is null)
        {
            output.WriteLine();
            output.WriteLine("No baseline diff for this run.");
            return 0;
        }

        output.WriteLine();
        WriteKeyValues(output,
        [
            ("Diff", diff.Headline),
            ("Impact", diff.ImpactSummary ?? ""),
            ("Baseline", diff.BaselineJobId ?? ""),
            ("Deploy grade", Grade(diff.DeployGrade)),
            ("New findings", Number(diff.NewFindingCount)),
            ("Resolved", Number(diff.ResolvedFindingCount)),
            ("Δ errors", Signed(diff.DeltaErrors)),
            ("Δ warnings", Signed(diff.DeltaWarnings)),
            ("Δ info", Signed(diff.DeltaInfo)),
        ]);
        // Each list gets a blank line and a "title:" heading, which are printed even when the list
        // is empty.
        WriteSummaryFindings(output, "Top regressions", diff.TopRegressions);
        WriteSummaryFindings(output, "Top improvements", diff.TopImprovements);
        return 0;
    }

    public static async Task<int> GetDiffAsync(QuasaZoApiClient client, string? runId, bool json, TextWriter output, CancellationToken ct)
    {
        var diff = await client.GetRunDiffAsync(runId!, ct).ConfigureAwait(false);
        if (json)
        {
            WriteJson(output, diff);
            return 0;
        }

        // Delta rows use Signed, so a rise reads "+3", a drop "-2" and no change "0".
        WriteKeyValues(output,
        [
            ("Headline", diff.Headline),
            ("Impact", diff.ImpactSummary),
            ("Baseline", diff.BaselineJobId ?? ""),
            ("Baseline started", FormatTimestamp(diff.BaselineStartedAt)),
            ("Deploy grade", Grade(diff.DeployGrade)),
            ("Δ pages", Signed(diff.DeltaTotalPages)),
            ("Δ errors", Signed(diff.DeltaErrors)),
            ("Δ warnings", Signed(diff.DeltaWarnings)),
            ("Δ info", Signed(diff.DeltaInfo)),
            ("New findings", Number(diff.NewFindingCount)),
            ("Resolved", Number(diff.ResolvedFindingCount)),
            ("Changed pages", Number(diff.ChangedPageCount)),
        ]);
        return 0;
    }

    public static async Task<int> ListFindingsAsync(
        QuasaZoApiClient client,
        string? runId,
        FindingSeverity? severity,
        string? check,
        string? urlPrefix,
        int? limit,
        string? cursor,
        bool json,
        TextWriter output,
        CancellationToken ct)
    {
        var page = await client.ListFindingsAsync(runId!, severity, check, urlPrefix, limit, cursor, ct).ConfigureAwait(false);
        if (json)
        {
            WriteJson(output, page);
            return 0;
        }

        WriteTable(
            output,
            ["SEVERITY", "CHECK", "URL", "MESSAGE"],
            page.Items.Select(f => Row(f.Severity.ToString(), f.CheckName, f.Url, Truncate(f.Message, 80))).ToList());
        // Total prints the page's TotalCount, not the number of rows printed above.
        output.WriteLine($"Total: {Number(page.TotalCount)}");
        WriteNextCursor(output, page.NextCursor);
        return 0;
    }

    /// <summary>
    /// The start, get and cancel commands always exit 0 through WriteScan, whatever the scan
    /// status; only WaitForScanAsync maps a final status to the exit code.
    /// </summary>
    public static async Task<int> StartScanAsync(
        QuasaZoApiClient client, AgentScanStartRequestDto request, bool json, TextWriter output, CancellationToken ct)
        => WriteScan(await client.StartScanAsync(request, ct).ConfigureAwait(false), json, output);

    public static async Task<int> GetScanAsync(QuasaZoApiClient client, string? scanId, bool json, TextWriter output, CancellationToken ct)
        => WriteScan(await client.GetScanAsync(scanId!, ct).ConfigureAwait(false), json, output);

    public static async Task<int> CancelScanAsync(QuasaZoApiClient client, string? scanId, bool json, TextWriter output, CancellationToken ct)
        => WriteScan(await client.CancelScanAsync(scanId!, ct).ConfigureAwait(false), json, output);

    /// <summary>
    /// Polls until the scan reaches a final state, printing a progress line on stderr whenever the
    /// status or page count moves. Exit 0 only for Complete, so a CI step fails on a failed,
    /// cancelled or timed-out scan.
    /// </summary>
    public static async Task<int> WaitForScanAsync(
        QuasaZoApiClient client,
        string? scanId,
        int intervalSeconds,
        int timeoutSeconds,
        bool json,
        TextWriter output,
        TextWriter error,
        Func<TimeSpan, CancellationToken, Task> delayAsync,
        Func<DateTimeOffset> utcNow,
        CancellationToken ct)
    {
        // A timeout of 0 or below sets no deadline, so the loop waits with no time limit for a
        // final state.
        DateTimeOffset? deadline = timeoutSeconds > 0 ? utcNow().AddSeconds(timeoutSeconds) : null;
        string? lastProgress = null;
        while (true)
        {
            var scan = await client.GetScanAsync(scanId!, ct).ConfigureAwait(false);
            // Queued and Running fall through to another poll. The final-state check comes before
            // the timeout check, so a scan that finishes on the last poll still reports its own
            // result.
            if (scan.Status is CrawlJobStatus.Complete or CrawlJobStatus.Failed or CrawlJobStatus.Cancelled)
            {
                WriteScan(scan, json, output);
                return scan.Status == CrawlJobStatus.Complete ? 0 : 1;
            }

            // Running with 12 of 40 pages gives "Running: 12/40 pages"; while TotalPages is null,
            // the line reads "Running: 12/? pages".
            var progress = $"{scan.Status}: {Number(scan.PagesProcessed)}/{(scan.TotalPages is int total ? Number(total) : "?")} pages";
            // Comparing with the last printed line keeps stderr quiet while the status and count
            // stay the same between polls.
            if (progress != lastProgress)
            {
                error.WriteLine(progress);
                lastProgress = progress;
            }

            // The clock is read again after each poll. With a 60-second timeout, the method gives
            // up on the first poll at or past start plus 60 seconds, after printing that poll's
            // progress.
            if (deadline is not null && utcNow() >= deadline)
            {
                error.WriteLine($"Error: timed out after {timeoutSeconds}s waiting for scan {scanId} (status {scan.Status}).");
                return 1;
            }

            // Intervals below 1 second are raised to 1, so 0 or a negative value cannot produce a
            // tight loop. The host's delay lets tests skip real waits.
            await delayAsync(TimeSpan.FromSeconds(Math.Max(1, intervalSeconds)), ct).ConfigureAwait(false);
        }
    }

    private static int WriteScan(CrawlJobSummaryDto scan, bool json, TextWriter output)
    {
        if (json)
        {
            WriteJson(output, scan);
        }
        else
        {
            WriteKeyValues(output, JobPairs(scan));
        }

        return 0;
    }

    /// <summary>The fields a scan and a run have in common (CrawlJobDto carries the same summary).</summary>
    private static List<(string Key, string Value)> JobPairs(CrawlJobSummaryDto job)
    {
        // Pages reads "processed/total", with "?" while TotalPages is null, for example "5/?".
        var pairs = new List<(string Key, string Value)>
        {
            ("Id", job.JobId),
            ("Site", job.SiteKey ?? ""),
            ("Status", job.Status.ToString()),
            ("Sitemap", job.Options.SitemapUrl ?? ""),
            ("Pages", $"{Number(job.PagesProcessed)}/{(job.TotalPages is int total ? Number(total) : "?")}"),
            ("Errors", Number(job.ErrorCount)),
            ("Warnings", Number(job.WarningCount)),
            ("Info", Number(job.InfoCount)),
            ("Started", FormatTimestamp(job.StartedAt)),
            ("Completed", FormatTimestamp(job.CompletedAt)),
            ("Site grade", Grade(job.SiteGrade)),
        };
        // An Error row is added only when the job has a non-blank message, so jobs without one
        // show no empty Error line.
        if (!string.IsNullOrWhiteSpace(job.ErrorMessage))
        {
            pairs.Add(("Error", job.ErrorMessage));
        }

        return pairs;
    }

    private static void WriteSummaryFindings(TextWriter output, string title, List<AgentRunSummaryFindingDto> findings)
    {
        output.WriteLine();
        output.WriteLine(title + ":");
        WriteTable(output, ["SEVERITY", "CHECK", "URL", "MESSAGE"],
            findings.Select(f => Row(f.Severity, f.CheckName, f.Url, Truncate(f.Message, 80))).ToList());
    }

    private static void WriteNextCursor(TextWriter output, string? nextCursor)
    {
        if (!string.IsNullOrEmpty(nextCursor))
        {
            output.WriteLine($"Next cursor: {nextCursor}");
        }
    }

    /// <summary>
    /// Null cells become empty strings, so missing values print as blank cells.
    /// </summary>
    private static IReadOnlyList<string> Row(params string?[] cells) => cells.Select(c => c ?? "").ToList();

    /// <summary>
    /// InvariantCulture makes a count such as 1234 or -5 print the same under every machine's
    /// culture.
    /// </summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The three format sections are positive, negative and zero: 7 gives "+7", -3 goes through
    /// "-#" to "-3", and 0 gives "0" with no sign.
    /// </summary>
    private static string Signed(int value) => value.ToString("+0;-#;0", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null grade prints as an empty cell; otherwise the grade's DisplayText is shown.
    /// </summary>
    private static string Grade(QuasaZoGrade? grade) => grade?.DisplayText ?? "";
}
