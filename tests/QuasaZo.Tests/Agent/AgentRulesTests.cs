/*
 * Checks the agent's rule helpers case by case: how claim auth errors map to stopping or recovery,
 * when report uploads switch to chunks, how report pages are capped, trimmed or dropped, how the
 * credential token file round-trips, and that host options are validated when the host starts.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using QuasaZo.Agent;
using QuasaZo.Shared;

namespace QuasaZo.Tests.Agent;

/// <summary>The rules the runner's decisions rest on: auth refusals, report size, the token file, its options.</summary>
public sealed class AgentRulesTests
{
    /// <summary>
    /// A null reason passes no error at all; it and an unknown reason both stop the runner, while
    /// the two recoverable reasons here lead to recovery.
    /// </summary>
    [Theory]
    [InlineData(null, AgentClaimAuthAction.StopRunner)]
    [InlineData("revoked", AgentClaimAuthAction.StopRunner)]
    [InlineData("some-new-reason", AgentClaimAuthAction.StopRunner)]
    [InlineData("subscription-lapsed", AgentClaimAuthAction.EnterRecovery)]
    [InlineData("token-expired", AgentClaimAuthAction.EnterRecovery)]
    public void Claim_auth_failure_stops_only_when_nothing_can_recover(string? reason, AgentClaimAuthAction expected)
    {
        var error = reason is null ? null : AgentCredentialDiagnostics.BuildAuthError(reason);
        Assert.Equal(expected, AgentRunnerAuthDecision.EvaluateClaimAuthFailure(error));
    }

    /// <summary>
    /// The cases show a strict greater-than, except that a single page is not chunked even when the
    /// threshold is zero.
    /// </summary>
    [Theory]
    [InlineData(20, 20, false)]
    [InlineData(21, 20, true)]
    [InlineData(1, 0, false)]
    [InlineData(2, 0, true)]
    public void Chunking_starts_above_the_threshold(int pageCount, int above, bool chunked)
        => Assert.Equal(chunked, AgentChunkedReport.ShouldUseChunkedUpload(pageCount, above));

    [Fact]
    public void Report_pages_are_selected_and_left_out_for_very_large_crawls()
    {
        var pages = Enumerable.Range(0, 4).Select(i => new CrawlPageResultDto
        {
            Url = $"https://site.test/{i}",
            StatusCode = 200,
            Title = new string('t', 250),
            Findings = [.. Enumerable.Range(0, 3).Select(_ => new CrawlFindingDto { Severity = FindingSeverity.Warning, CheckName = "Title", Message = "m" })],
        }).ToList();

        // Four pages capped at two, each with three findings cut to one, and 250-character titles
        // cut to 200; dropping pages sets truncated but not summaryOnly.
        var selected = AgentReportPages.BuildForReport(pages, 4, maxPages: 2, maxFindingsPerPage: 1, out var truncated, out var summaryOnly);
        Assert.Equal([2, 1, 200], [selected!.Count, selected[0].Findings.Count, selected[0].Title!.Length]);
        Assert.True(truncated);
        Assert.False(summaryOnly);

        // With a total of 51 pages against the same cap, no pages are sent and the report is
        // summary-only.
        Assert.Null(AgentReportPages.BuildForReport(pages, 51, 2, 1, out _, out summaryOnly));
        Assert.True(summaryOnly);
        Assert.Equal([2, 2], AgentChunkedReport.SplitIntoChunks(pages, 2).Select(c => c.Count));
    }

    [Fact]
    public void Token_file_keeps_the_trimmed_token_and_missing_reads_as_null()
    {
        // The folder is fresh, so the first read finds no file and the write must create the
        // folder.
        var path = Path.Combine(Path.GetTempPath(), $"qz-token-{Guid.NewGuid():N}", "token.txt");
        Assert.Null(AgentCredentialTokenFile.TryRead(path));
        Assert.True(AgentCredentialTokenFile.TryWrite(path, " a.b \n"));
        Assert.Equal("a.b", AgentCredentialTokenFile.TryRead(path));
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }

    [Fact]
    public async Task Missing_api_base_url_stops_the_host_at_start()
    {
        // Build succeeds with an empty base URL; the options check runs only when the host starts.
        using var host = AgentHost.Build(["--QuasaZoAgent:ApiBaseUrl=", "--QuasaZoAgent:EnrollmentToken=any"]);
        await Assert.ThrowsAsync<OptionsValidationException>(() => host.StartAsync());
    }
}
