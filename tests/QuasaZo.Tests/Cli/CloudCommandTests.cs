/*
 * Tests the cloud commands against a fresh in-process stub service per test, which starts unpaid.
 * InitializeAsync starts it on a free port and records its state and origin. Tests that need data
 * call _state.MarkPaid first, and StartScanAsync starts a Cloud scan whose id the later commands
 * use. The tests check exit codes and the text written to output and error.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using QuasaZo.ServiceStub;

namespace QuasaZo.Tests.Cli;

/// <summary>Each test gets its own in-process stand-in service, unpaid until the test pays it.</summary>
public sealed class CloudCommandTests : IAsyncLifetime
{
    private WebApplication _app = null!;
    private ServiceStubState _state = null!;
    private string _origin = "";

    public async Task InitializeAsync()
    {
        (_app, _state) = ServiceStubApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        _origin = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// The ids r1 and s1 are never created; the tenant is unpaid, so the subscription error is what
    /// each command prints, with exit 1 and nothing on standard output.
    /// </summary>
    [Theory]
    [InlineData("sites list")]
    [InlineData("runs list")]
    [InlineData("runs get r1")]
    [InlineData("runs summary r1")]
    [InlineData("diff get r1")]
    [InlineData("findings list r1")]
    [InlineData("scan start --sitemap " + TestSiteFixture.SitemapUrl)]
    [InlineData("scan get s1")]
    [InlineData("scan wait s1")]
    [InlineData("scan cancel s1")]
    public async Task Every_cloud_command_needs_a_paid_subscription(string command)
    {
        var result = await CliRun.RunAsync(_origin, command.Split(' '));

        Assert.Equal(1, result.Exit);
        Assert.Equal("Error: Active paid subscription required.", result.Error.Trim());
        Assert.Empty(result.Out);
    }

    /// <summary>
    /// The tenant is unpaid, so any request would end in the subscription error; getting these
    /// argument messages instead shows the arguments were checked first.
    /// </summary>
    [Theory]
    [InlineData("findings list r1 --severity Fatal", "Error: --severity must be Error, Warning, or Info.")]
    [InlineData("scan start --sitemap http://198.51.100.2:8080/sitemap.xml --execution-mode Agent", "Error: --agent-pool-id is required when --execution-mode Agent.")]
    [InlineData("scan start --sitemap http://198.51.100.2:8080/sitemap.xml --execution-mode Moon", "Error: --execution-mode must be Cloud or Agent.")]
    [InlineData("sites list --base-url http://127.0.0.1:9", "must end with /api")]
    public async Task Bad_arguments_are_refused_before_any_request(string command, string message)
    {
        var result = await CliRun.RunAsync(_origin, command.Split(' '));

        Assert.Equal(1, result.Exit);
        Assert.Contains(message, result.Error);
    }

    [Fact]
    public async Task Scan_start_get_wait_timeout_and_cancel()
    {
        _state.MarkPaid();
        var scanId = await StartScanAsync();

        var get = await CliRun.RunAsync(_origin, "scan", "get", scanId);
        Assert.Equal(0, get.Exit);
        Assert.Matches(@"Status\s+Queued", get.Out);

        // A Cloud scan stays Queued on the stand-in, so wait runs into its timeout on a fake clock.
        var now = DateTimeOffset.UnixEpoch;
        var delays = 0;
        var host = CliRun.NewHost(_origin, () => now, (delay, _) =>
        {
            now += delay;
            delays++;
            return Task.CompletedTask;
        });
        var wait = await CliRun.RunAsync(host, "scan", "wait", scanId, "--timeout", "10", "--interval", "3");
        Assert.Equal(1, wait.Exit);
        Assert.Equal(4, delays);
        Assert.Contains("timed out after 10s", wait.Error);

        var cancel = await CliRun.RunAsync(_origin, "scan", "cancel", scanId);
        Assert.Equal(0, cancel.Exit);
        Assert.Matches(@"Status\s+Cancelled", cancel.Out);

        // A cancelled scan is final: wait returns at once, non-zero because it did not complete.
        var waitCancelled = await CliRun.RunAsync(_origin, "scan", "wait", scanId);
        Assert.Equal(1, waitCancelled.Exit);
        Assert.Matches(@"Status\s+Cancelled", waitCancelled.Out);
    }

    [Fact]
    public async Task Sites_runs_findings_and_diff_of_a_scan_only_tenant()
    {
        _state.MarkPaid();
        // Before any scan the tenant has no sites, and the list prints (none).
        Assert.Equal("(none)", (await CliRun.RunAsync(_origin, "sites", "list")).Out.Trim());
        var scanId = await StartScanAsync();

        var sites = await CliRun.RunAsync(_origin, "sites", "list");
        // The sitemap's host appears in the site list followed by a count of 1.
        Assert.Matches(@"198\.51\.100\.2\S*\s+1", sites.Out);

        var runs = await CliRun.RunAsync(_origin, "runs", "list");
        Assert.Equal(0, runs.Exit);
        Assert.Contains(scanId, runs.Out);

        var run = await CliRun.RunAsync(_origin, "runs", "get", scanId);
        Assert.Matches($@"Id\s+{scanId}", run.Out);

        var summary = await CliRun.RunAsync(_origin, "runs", "summary", scanId);
        Assert.Contains("No baseline diff for this run.", summary.Out);

        // Lower-case error is accepted as a severity, while Fatal is refused in the argument test.
        var findings = await CliRun.RunAsync(_origin, "findings", "list", scanId, "--severity", "error");
        Assert.Equal(0, findings.Exit);
        Assert.Contains("Total: 0", findings.Out);

        // No earlier completed run of the site: the API's 404 becomes one error line.
        var diff = await CliRun.RunAsync(_origin, "diff", "get", scanId);
        Assert.Equal(1, diff.Exit);
        Assert.StartsWith("Error: ", diff.Error);
    }

    private async Task<string> StartScanAsync()
    {
        // No --execution-mode is passed, so the scan is a Cloud scan, and it stays queued on this
        // stub.
        var start = await CliRun.RunAsync(_origin, "scan", "start", "--sitemap", TestSiteFixture.SitemapUrl, "--json");
        Assert.Equal(0, start.Exit);
        using var json = JsonDocument.Parse(start.Out);
        Assert.Equal("queued", json.RootElement.GetProperty("status").GetString());
        return json.RootElement.GetProperty("jobId").GetString()!;
    }
}
