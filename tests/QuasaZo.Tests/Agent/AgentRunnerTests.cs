/*
 * Runs the agent host end to end against an in-process stub service, and drives scans through the
 * CLI so that the agent claims, crawls and reports them. StartStubAsync and StartAgentAsync record
 * the hosts they start in fields so that DisposeAsync can stop them, agents first and then the
 * stub, and then delete the token folder. Each agent is built from a shared set of fast defaults
 * plus per-test settings, and gets a LogLines provider. The tests wait on that provider's messages
 * through WaitUntilAsync, which polls until a condition holds or fails the test after 30 s.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QuasaZo.Agent;
using QuasaZo.ServiceStub;
using QuasaZo.Shared;
using QuasaZo.Tests.Cli;

namespace QuasaZo.Tests.Agent;

/// <summary>
/// The agent as Program runs it (AgentHost.Build), against the in-process stand-in; crawls go to
/// the test site and scans are started and read through the CLI's root command.
/// </summary>
[Collection("TestSite")]
public sealed class AgentRunnerTests : IAsyncLifetime
{
    /// <summary>
    /// Used both as the agent's pool setting and as the scan's --agent-pool-id, so the scans that
    /// ScanAsync starts are ones this agent is configured for.
    /// </summary>
    private const string Pool = "pool-a";
    /// <summary>
    /// A fresh GUID folder per test instance keeps the stored credential separate between tests;
    /// DisposeAsync deletes the whole folder.
    /// </summary>
    private readonly string _tokenFile = Path.Combine(Path.GetTempPath(), $"qz-agent-{Guid.NewGuid():N}", "credential.txt");
    /// <summary>
    /// Kept in start order: tests reach the first and the restarted agent as _agents[0] and
    /// _agents[1], and DisposeAsync stops every one.
    /// </summary>
    private readonly List<IHost> _agents = [];
    /// <summary>
    /// Holds only the most recently started stub; each test starts exactly one.
    /// </summary>
    private WebApplication? _stub;

    [Fact]
    public async Task Unpaid_agent_recovers_then_runs_paid_scans_end_to_end()
    {
        var (state, origin) = await StartStubAsync();
        var logs = await StartAgentAsync(origin, "EnrollmentToken=any");

        // Waits for both messages so that at least one heartbeat and a recovery attempt have
        // happened before the claim refusal and the stored token are checked.
        await WaitUntilAsync(() => logs.Has("Heartbeat sent") && logs.Has("Credential recovery"));
        Assert.True(logs.Has("Claim refused (subscription-lapsed)"));
        Assert.NotNull(AgentCredentialTokenFile.TryRead(_tokenFile));

        // The agent is already running and polls every second, so it picks up the next scan once
        // the tenant is paid.
        state.MarkPaid();
        var first = await ScanAsync(origin);
        var summary = await CliRun.RunAsync(origin, "runs", "summary", first, "--json");
        Assert.Equal("complete", Json(summary.Out).GetProperty("status").GetString());
        var findings = Json((await CliRun.RunAsync(origin, "findings", "list", first, "--json")).Out).GetProperty("items");
        Assert.Contains(findings.EnumerateArray(), f => f.GetProperty("url").GetString()!.EndsWith("/noindex.html"));

        var second = await ScanAsync(origin);
        var diff = await CliRun.RunAsync(origin, "diff", "get", second, "--json");
        // The second run of the same sitemap is diffed against the first completed run as its
        // baseline.
        Assert.Equal(first, Json(diff.Out).GetProperty("baselineJobId").GetString());
    }

    /// <summary>
    /// With one report page allowed, only the chunks can carry the findings of every page, so
    /// findings on many URLs show the chunks were sent and stored.
    /// </summary>
    [Fact]
    public async Task Large_crawl_is_reported_in_chunks()
    {
        var (state, origin) = await StartStubAsync();
        state.MarkPaid();
        await StartAgentAsync(origin, "EnrollmentToken=any", "ChunkedReportAbovePageCount=1", "PagesPerReportChunk=2", "MaxReportPages=1");

        var run = await ScanAsync(origin);
        var findings = Json((await CliRun.RunAsync(origin, "findings", "list", run, "--json", "--limit", "500")).Out).GetProperty("items");
        // --limit 500 lets one listing page hold all findings; with at most one report page, more
        // than two distinct URLs can only come from the chunks.
        Assert.True(findings.EnumerateArray().Select(f => f.GetProperty("url").GetString()).Distinct().Count() > 2);
    }

    /// <summary>The crawler's guard refuses a loopback sitemap, so the crawl fails and is reported so.</summary>
    [Fact]
    public async Task Failed_crawl_is_reported_as_failed()
    {
        var (state, origin) = await StartStubAsync();
        state.MarkPaid();
        await StartAgentAsync(origin, "EnrollmentToken=any");

        // ScanAsync does not require exit 0 for a non-default sitemap, so this failing crawl still
        // returns its id.
        var run = await ScanAsync(origin, "http://127.0.0.1:9/sitemap.xml");
        var scan = Json((await CliRun.RunAsync(origin, "scan", "get", run, "--json")).Out);
        Assert.Equal("failed", scan.GetProperty("status").GetString());
        Assert.False(string.IsNullOrWhiteSpace(scan.GetProperty("errorMessage").GetString()));
    }

    /// <summary>A restarted agent whose stored credential has expired renews it instead of stopping.</summary>
    [Fact]
    public async Task Expired_stored_credential_is_refreshed()
    {
        // Credentials issued by this stub expire after two seconds.
        var (_, origin) = await StartStubAsync("--ServiceStub:CredentialLifetimeSeconds=2");
        var first = await StartAgentAsync(origin, "EnrollmentToken=any", "PollIntervalSeconds=60");
        await WaitUntilAsync(() => first.Has("Enrolled as agent"));
        // The first agent is stopped, so the token read next is the one stored at enrollment.
        await _agents[0].StopAsync();
        var expired = AgentCredentialTokenFile.TryRead(_tokenFile);
        // ExpiresAt yields null for an unreadable token, and a null compared with < is false, so
        // an unreadable token makes this wait fail after 30 s.
        await WaitUntilAsync(() => ExpiresAt(expired) < DateTimeOffset.UtcNow);

        // No EnrollmentToken this time, so the agent can only start from the expired token in the
        // file.
        var restarted = await StartAgentAsync(origin);
        await WaitUntilAsync(() => restarted.Has("Credential refreshed"));
        Assert.True(ExpiresAt(AgentCredentialTokenFile.TryRead(_tokenFile)) > ExpiresAt(expired));
        Assert.False(_agents[1].Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
    }

    [Fact]
    public async Task Fatal_claim_refusal_stops_the_host()
    {
        var (_, origin) = await StartStubAsync();
        // The credential cannot be parsed, so the claim is refused as a fatal error and the host
        // stops itself.
        var logs = await StartAgentAsync(origin, "CredentialToken=not-a-credential", "AgentId=agent-1");

        var stopping = _agents[0].Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        await WaitUntilAsync(() => stopping.IsCancellationRequested);
        Assert.True(logs.Has("Claim refused (invalid-token-format)"));
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Agents are stopped before the stub they talk to is disposed.
    /// </summary>
    public async Task DisposeAsync()
    {
        foreach (var agent in _agents)
        {
            await agent.StopAsync();
            agent.Dispose();
        }

        if (_stub is not null)
            await _stub.DisposeAsync();
        if (Directory.Exists(Path.GetDirectoryName(_tokenFile)))
            Directory.Delete(Path.GetDirectoryName(_tokenFile)!, recursive: true);
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port, and after StartAsync app.Urls holds the bound origin;
    /// extra args follow --urls to override stub settings.
    /// </summary>
    private async Task<(ServiceStubState State, string Origin)> StartStubAsync(params string[] args)
    {
        var (app, state) = ServiceStubApp.Build(["--urls", "http://127.0.0.1:0", .. args]);
        _stub = app;
        await app.StartAsync();
        return (state, app.Urls.First());
    }

    /// <summary>Short intervals keep the test quick; the token file lives in the test's temp folder.</summary>
    private async Task<LogLines> StartAgentAsync(string origin, params string[] settings)
    {
        string[] defaults =
        [
            $"ApiBaseUrl={origin}", $"CredentialTokenFile={_tokenFile}", $"AgentPoolId={Pool}", "PollIntervalSeconds=1",
            "HeartbeatIntervalSeconds=1", "CredentialRecoveryBackoffSeconds=1", "EnrollmentRetryBaseDelaySeconds=0",
        ];
        // Each setting is prefixed into the QuasaZoAgent configuration section, and per-test
        // settings come after the defaults, so a repeated key such as PollIntervalSeconds takes
        // the later value.
        var host = AgentHost.Build([.. defaults.Concat(settings).Select(s => "--QuasaZoAgent:" + s)]);
        var logs = new LogLines();
        // The provider is added before StartAsync, so messages logged from start-up onward are
        // collected.
        host.Services.GetRequiredService<ILoggerFactory>().AddProvider(logs);
        _agents.Add(host);
        await host.StartAsync();
        return logs;
    }

    /// <summary>Starts an Agent-mode scan and waits until it ends; the test site's scans must end Complete.</summary>
    private static async Task<string> ScanAsync(string origin, string sitemapUrl = TestSiteFixture.SitemapUrl)
    {
        var start = await CliRun.RunAsync(origin, "scan", "start", "--sitemap", sitemapUrl,
            "--execution-mode", "Agent", "--agent-pool-id", Pool, "--json");
        var scanId = Json(start.Out).GetProperty("jobId").GetString()!;
        // Polls every second for up to 120 s.
        var wait = await CliRun.RunAsync(origin, "scan", "wait", scanId, "--interval", "1", "--timeout", "120");
        // Exit 0 is required only for the test site's sitemap; the output and error text become
        // the failure message.
        Assert.True(wait.Exit == 0 || sitemapUrl != TestSiteFixture.SitemapUrl, wait.Out + wait.Error);
        return scanId;
    }

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    private static DateTimeOffset? ExpiresAt(string? token)
        => AgentCredentialDiagnostics.TryReadPayloadSummary(token, out var payload) ? payload!.ExpiresAtUtc : null;

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls every 100 ms; the assertion fails the test once 30 s have passed without the
        // condition holding.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition did not hold within 30 s.");
            await Task.Delay(100);
        }
    }

    /// <summary>Collects the agent's log messages so the test can see what it did.</summary>
    private sealed class LogLines : ILoggerProvider, ILogger
    {
        private readonly ConcurrentQueue<string> _lines = new();

        public bool Has(string text) => _lines.Any(l => l.Contains(text, StringComparison.Ordinal));

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => _lines.Enqueue(formatter(state, exception));

        public void Dispose()
        {
        }
    }
}
