// Stand-in for the hosted QuasaZo service (in memory, one unpaid tenant); not the real service.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuasaZo.Shared;
using QuasaZo.Utilities;

namespace QuasaZo.ServiceStub;

/// <summary>
/// The stand-in's books for its one tenant: jobs, enrolled agents, the paid flag and the credential
/// signing key. Handlers lock this object while they read or change it.
/// </summary>
public sealed class ServiceStubState
{
    public const string TenantId = "tenant-local";

    /// <summary>Server-side cap on the pages stored for one run.</summary>
    public const int PagesStoredMax = 1000;

    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    private volatile bool _paid;

    internal ServiceStubState(TimeSpan credentialLifetime) => CredentialLifetime = credentialLifetime;

    /// <summary>False until a test calls <see cref="MarkPaid"/>; no route or setting changes it.</summary>
    public bool IsPaid => _paid;

    internal TimeSpan CredentialLifetime { get; }

    /// <summary>Jobs in creation order; newest last.</summary>
    internal List<StubJob> Jobs { get; } = new();

    internal Dictionary<string, StubAgent> Agents { get; } = new(StringComparer.Ordinal);

    /// <summary>The only way to make the tenant paid: a test's own in-process call.</summary>
    public void MarkPaid() => _paid = true;

    internal StubJob? FindJob(string jobId) => Jobs.Find(j => j.Dto.JobId == jobId);

    /// <summary>Issues payload.signature in the format AgentCredentialDiagnostics reads.</summary>
    internal string IssueCredential(string agentId, out DateTimeOffset expiresAtUtc)
    {
        expiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.Add(CredentialLifetime).ToUnixTimeSeconds());
        // PascalCase on purpose: the diagnostics reader looks the members up by nameof.
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new AgentCredentialPayload
        {
            AgentId = agentId,
            TenantId = TenantId,
            Version = 1,
            ExpUnix = expiresAtUtc.ToUnixTimeSeconds()
        }));
        return payload + "." + Sign(payload);
    }

    /// <summary>
    /// Returns null when the credential is good for <paramref name="routeAgentId"/>, else the reason
    /// word of AgentCredentialDiagnostics; an expired one passes only when <paramref name="allowExpired"/>.
    /// </summary>
    internal string? CheckCredential(
        string? token,
        string routeAgentId,
        bool allowExpired,
        out int partCount,
        out AgentCredentialDiagnostics.PayloadSummary? payload)
    {
        payload = null;
        partCount = 0;
        if (string.IsNullOrWhiteSpace(token))
            return "no-credential";

        var parts = token.Trim().Split('.');
        partCount = parts.Length;
        if (parts.Length != 2)
            return "invalid-token-format";
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(parts[0])), Encoding.ASCII.GetBytes(parts[1])))
            return "signature-mismatch";
        if (!AgentCredentialDiagnostics.TryReadPayloadSummary(token, out payload) || payload is null)
            return "invalid-token-format";
        if (payload.Type != "cred")
            return "wrong-token-type";
        if (!allowExpired && payload.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            return "token-expired";
        if (payload.AgentId != routeAgentId)
            return "agent-mismatch";
        return Agents.ContainsKey(routeAgentId) ? null : "registry-missing";
    }

    /// <summary>
    /// Compares the run with its baseline page by page; every figure comes from the Shared metrics
    /// and the deploy grade from QuasaZoGradeEnricher.
    /// </summary>
    internal static CrawlRunDiffDto BuildRunDiff(CrawlJobDto current, CrawlJobDto baseline)
    {
        var currentPages = current.Pages ?? [];
        var baselinePages = baseline.Pages ?? [];
        var pageDiffs = CrawlPageResultDiffMetrics.BuildPageDiffs(baselinePages, currentPages, maxPages: int.MaxValue);
        var coverage = CrawlPageResultDiffMetrics.ComputePathCoverage(baselinePages, currentPages);
        var newFindings = pageDiffs.Pages.SelectMany(p => p.NewFindings).ToList();
        var resolvedFindings = pageDiffs.Pages.SelectMany(p => p.ResolvedFindings).ToList();
        var example = pageDiffs.Pages.FirstOrDefault();
        var diff = new CrawlRunDiffDto
        {
            Mode = CrawlCompareMode.SameSite,
            BaselineSiteKey = baseline.SiteKey,
            CurrentSiteKey = current.SiteKey,
            PathsOnlyInBaseline = coverage.PathsOnlyInBaseline,
            PathsOnlyInCurrent = coverage.PathsOnlyInCurrent,
            PathsMatched = coverage.PathsMatched,
            Headline = $"{newFindings.Count} new and {resolvedFindings.Count} resolved findings since run {baseline.JobId}",
            ImpactSummary = $"Errors {current.ErrorCount - baseline.ErrorCount:+0;-0;0}, warnings {current.WarningCount - baseline.WarningCount:+0;-0;0}, {pageDiffs.TotalCount} page(s) changed.",
            BaselineJobId = baseline.JobId,
            BaselineStartedAt = baseline.StartedAt,
            BaselineErrorCount = baseline.ErrorCount,
            BaselineWarningCount = baseline.WarningCount,
            BaselineInfoCount = baseline.InfoCount,
            BaselineFindingCount = baseline.ErrorCount + baseline.WarningCount + baseline.InfoCount,
            DeltaTotalPages = (current.TotalPages ?? 0) - (baseline.TotalPages ?? 0),
            DeltaErrors = current.ErrorCount - baseline.ErrorCount,
            DeltaWarnings = current.WarningCount - baseline.WarningCount,
            DeltaInfo = current.InfoCount - baseline.InfoCount,
            DeltaClean = currentPages.Count(p => p.Findings.Count == 0) - baselinePages.Count(p => p.Findings.Count == 0),
            NewFindingCount = newFindings.Count,
            ResolvedFindingCount = resolvedFindings.Count,
            DeltaUrlsChanged = CrawlPageResultDiffMetrics.CountUrlsChanged(baselinePages, currentPages),
            ChangedPageCount = pageDiffs.TotalCount,
            ExampleUrl = example?.CurrentUrl ?? example?.BaselineUrl,
            ExampleKind = example is null ? CrawlRunDiffExampleKind.None : Enum.Parse<CrawlRunDiffExampleKind>(example.Kind.ToString()),
            ExampleBeforeTitle = example?.BaselineTitle,
            ExampleAfterTitle = example?.CurrentTitle,
            ExampleBeforeDescription = example?.BaselineDescription,
            ExampleAfterDescription = example?.CurrentDescription,
            ExampleBeforeStatus = example?.BaselineStatusCode,
            ExampleAfterStatus = example?.CurrentStatusCode,
            NewFindings = newFindings,
            ResolvedFindings = resolvedFindings,
            ChangedPages = pageDiffs.Pages.Take(CrawlPageResultDiffMetrics.MaxPageDiffs).ToList()
        };
        QuasaZoGradeEnricher.ApplyDeployGrade(diff, current.Status, current.TotalPages, current.PagesProcessed, currentPages, baselinePages);
        return diff;
    }

    private string Sign(string payload) =>
        Base64Url.EncodeToString(HMACSHA256.HashData(_signingKey, Encoding.UTF8.GetBytes(payload)));
}

/// <summary>A job and the bookkeeping of the agent assignment that works on it.</summary>
internal sealed class StubJob
{
    public required CrawlJobDto Dto { get; init; }

    public string? AgentId { get; set; }

    public string? AssignmentToken { get; set; }

    /// <summary>Chunk pages by batch index, so a retried chunk replaces its first copy.</summary>
    public SortedDictionary<int, List<CrawlPageResultDto>> Chunks { get; } = new();
}

internal sealed record StubAgent(string AgentId, string? AgentName, string? AgentPoolId, string RefreshSecret);
