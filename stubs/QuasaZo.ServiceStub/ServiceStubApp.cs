// Stand-in for the hosted QuasaZo service (in memory, one unpaid tenant); not the real service.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuasaZo.Shared;

namespace QuasaZo.ServiceStub;

/// <summary>
/// Builds the stand-in as a minimal API, so that Program.cs and tests (in process, on 127.0.0.1)
/// host the same routes. It keeps the job books; every computation is the Shared library's.
/// </summary>
public static class ServiceStubApp
{
    private const string CredentialHeader = "X-QuasaZo-Agent-Credential";
    private const string RefreshSecretHeader = "X-QuasaZo-Agent-Refresh-Secret";
    private const int DefaultPageLimit = 50;

    public static (WebApplication App, ServiceStubState State) Build(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = ApiJson.Options.PropertyNamingPolicy;
            o.SerializerOptions.PropertyNameCaseInsensitive = ApiJson.Options.PropertyNameCaseInsensitive;
            o.SerializerOptions.DefaultIgnoreCondition = ApiJson.Options.DefaultIgnoreCondition;
            foreach (var converter in ApiJson.Options.Converters)
                o.SerializerOptions.Converters.Add(converter);
        });
        var lifetime = builder.Configuration.GetValue<int?>("ServiceStub:CredentialLifetimeSeconds") ?? 30 * 24 * 3600;
        var state = new ServiceStubState(TimeSpan.FromSeconds(lifetime));
        var app = builder.Build();
        MapCiRoutes(app.MapGroup("/api/ci/v1"), state);
        MapAgentRoutes(app.MapGroup("/api/agents"), state);
        return (app, state);
    }

    private static void MapCiRoutes(RouteGroupBuilder ci, ServiceStubState state)
    {
        // Key first (401), then the subscription (402): an unpaid tenant gets no ci/v1 data.
        ci.AddEndpointFilter(async (context, next) =>
        {
            var request = context.HttpContext.Request;
            if (string.IsNullOrWhiteSpace(request.Headers["x-ci-api-key"]) && BearerToken(request) is null)
                return Error(401, "api-key-required", "Send an API key in x-ci-api-key or Authorization: Bearer.");
            if (!state.IsPaid)
                return Error(402, "subscription-required", "Active paid subscription required.");
            return await next(context).ConfigureAwait(false);
        });

        ci.MapGet("sites", () =>
        {
            lock (state)
                return Results.Ok(state.Jobs
                    .GroupBy(j => CrawlSiteKeys.FromJob(j.Dto))
                    .OrderBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => new JobSiteDirectoryItemDto { SiteKey = g.Key, JobCount = g.Count() })
                    .ToList());
        });

        ci.MapGet("runs", (string? site, int? limit, string? cursor) =>
        {
            lock (state)
            {
                var runs = state.Jobs.AsEnumerable().Reverse()
                    .Where(j => string.IsNullOrWhiteSpace(site) || CrawlSiteKeys.FromJob(j.Dto) == CrawlSiteKeys.Normalize(site))
                    .Select(j => AgentRunSummaryBuilder.Create(j.Dto))
                    .ToList();
                var (items, next) = Page(runs, limit, cursor);
                return Results.Ok(new AgentRunsPageDto { Items = items, NextCursor = next });
            }
        });

        ci.MapGet("runs/{id}", (string id, bool? includePages) =>
            WithJob(state, id, job => Results.Ok(Snapshot(job.Dto, includePages == true))));

        ci.MapGet("runs/{id}/summary", (string id, int? limit) =>
            WithJob(state, id, job => Results.Ok(AgentRunSummaryBuilder.Create(job.Dto, limit ?? AgentRunSummaryBuilder.DefaultMaxFindingsPerSide))));

        ci.MapGet("runs/{id}/diff", (string id) =>
            WithJob(state, id, job => job.Dto.RunDiff is null
                ? Error(404, "no-baseline", "The run has no baseline: no earlier completed run of the same site.")
                : Results.Ok(job.Dto.RunDiff)));

        ci.MapGet("runs/{id}/findings", (string id, string? severity, string? check, string? urlPrefix, int? limit, string? cursor) =>
        {
            FindingSeverity? wanted = null;
            if (!string.IsNullOrWhiteSpace(severity))
            {
                if (!Enum.TryParse<FindingSeverity>(severity, ignoreCase: true, out var parsed))
                    return Error(400, "invalid-severity", "severity must be Error, Warning or Info.");
                wanted = parsed;
            }

            return WithJob(state, id, job =>
            {
                var findings = (job.Dto.Pages ?? [])
                    .SelectMany(p => p.Findings.Select(f => new AgentFindingItemDto
                    {
                        Url = p.Url, Severity = f.Severity, CheckName = f.CheckName, Message = f.Message, Detail = f.Detail
                    }))
                    .Where(f => wanted is null || f.Severity == wanted)
                    .Where(f => string.IsNullOrWhiteSpace(check) || string.Equals(f.CheckName, check, StringComparison.OrdinalIgnoreCase))
                    .Where(f => string.IsNullOrEmpty(urlPrefix) || f.Url.StartsWith(urlPrefix, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var (items, next) = Page(findings, limit, cursor);
                return Results.Ok(new AgentFindingsPageDto { Items = items, NextCursor = next, TotalCount = findings.Count });
            });
        });

        ci.MapPost("scans", (AgentScanStartRequestDto request) =>
        {
            if (string.IsNullOrWhiteSpace(request.SitemapUrl))
                return Error(400, "sitemap-required", "sitemapUrl is required.");
            if (request.ExecutionMode == CrawlExecutionMode.Agent && string.IsNullOrWhiteSpace(request.AgentPoolId))
                return Error(400, "agent-pool-required", "agentPoolId is required in Agent mode.");

            // Cloud-mode jobs stay Queued: the stand-in has no cloud crawler.
            var job = new StubJob
            {
                Dto = new CrawlJobDto
                {
                    JobId = "run_" + Guid.NewGuid().ToString("N")[..16],
                    SiteKey = CrawlSiteKeys.FromSitemapUrl(request.SitemapUrl),
                    Status = CrawlJobStatus.Queued,
                    TriggerKind = CrawlTriggerKind.Ci,
                    Options = new CrawlOptions
                    {
                        SitemapUrl = request.SitemapUrl,
                        MaxPages = request.MaxPages,
                        ExecutionMode = request.ExecutionMode,
                        AgentPoolId = request.AgentPoolId
                    }
                }
            };
            lock (state)
            {
                state.Jobs.Add(job);
                return Results.Ok(Snapshot(job.Dto, false));
            }
        });

        ci.MapGet("scans/{id}", (string id) => WithJob(state, id, job => Results.Ok(Snapshot(job.Dto, false))));

        ci.MapPost("scans/{id}/cancel", (string id) => WithJob(state, id, job =>
        {
            if (job.Dto.Status is CrawlJobStatus.Queued or CrawlJobStatus.Running)
            {
                job.Dto.Status = CrawlJobStatus.Cancelled;
                job.Dto.CompletedAt = DateTimeOffset.UtcNow;
            }

            return Results.Ok(Snapshot(job.Dto, false));
        }));
    }

    private static void MapAgentRoutes(RouteGroupBuilder agents, ServiceStubState state)
    {
        agents.MapPost("enroll", (HttpRequest http, AgentEnrollRequestDto request) =>
        {
            // Any enrollment token is accepted; only its presence is checked.
            if (BearerToken(http) is null)
                return AuthError("no-credential");

            var agentId = string.IsNullOrWhiteSpace(request.AgentId) ? "agent-" + Guid.NewGuid().ToString("N")[..12] : request.AgentId;
            var agent = new StubAgent(agentId, request.AgentName, request.AgentPoolId, Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
            lock (state)
                state.Agents[agentId] = agent;
            return Results.Ok(Credential(state, agent, agent.RefreshSecret));
        });

        agents.MapPost("{agentId}/refresh-credential", (HttpRequest http, string agentId) =>
        {
            lock (state)
            {
                var secret = http.Headers[RefreshSecretHeader].ToString();
                if (secret.Length > 0)
                {
                    return state.Agents.TryGetValue(agentId, out var known) &&
                           CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(known.RefreshSecret))
                        ? Results.Ok(Credential(state, known, null))
                        : AuthError("invalid-refresh-secret");
                }

                // An expired credential may still be traded for a new one; any other fault may not.
                return CheckAgent(state, http, agentId, allowExpired: true) ?? Results.Ok(Credential(state, state.Agents[agentId], null));
            }
        });

        var agent = agents.MapGroup("{agentId}");
        agent.AddEndpointFilter(async (context, next) =>
        {
            var agentId = context.HttpContext.Request.RouteValues["agentId"]?.ToString() ?? string.Empty;
            IResult? failure;
            lock (state)
                failure = CheckAgent(state, context.HttpContext.Request, agentId, allowExpired: false);
            return failure ?? await next(context).ConfigureAwait(false);
        });

        // Heartbeat stays allowed while unpaid, so the fleet stays visible.
        agent.MapPost("heartbeat", (string agentId) =>
            Results.Ok(new AgentHeartbeatResponseDto { AgentId = agentId, TenantId = ServiceStubState.TenantId, ReceivedAtUtc = DateTimeOffset.UtcNow }));

        agent.MapPost("claim", (string agentId, AgentClaimRequestDto? request) =>
        {
            if (!state.IsPaid)
                return Results.Json(AgentCredentialDiagnostics.BuildSubscriptionLapsedError(), statusCode: 403);

            lock (state)
            {
                var pool = request?.AgentPoolId ?? state.Agents[agentId].AgentPoolId;
                var job = state.Jobs.Find(j => j.Dto.Status == CrawlJobStatus.Queued &&
                                               j.Dto.Options.ExecutionMode == CrawlExecutionMode.Agent &&
                                               j.Dto.Options.AgentPoolId == pool);
                if (job is null)
                    return Results.Ok(new AgentClaimResponseDto { Claimed = false });

                job.Dto.Status = CrawlJobStatus.Running;
                job.Dto.StartedAt = DateTimeOffset.UtcNow;
                job.AgentId = agentId;
                job.AssignmentToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                return Results.Ok(new AgentClaimResponseDto
                {
                    Claimed = true,
                    JobId = job.Dto.JobId,
                    Options = new CrawlOptions { SitemapUrl = job.Dto.Options.SitemapUrl, MaxPages = job.Dto.Options.MaxPages },
                    AssignmentToken = job.AssignmentToken,
                    AssignmentExpiresAtUtc = job.Dto.StartedAt.Value.AddHours(1)
                });
            }
        });

        agent.MapPost("progress", (string agentId, AgentReportProgressRequestDto request) =>
            WithAssignment(state, agentId, request.JobId, request.AssignmentToken, job =>
            {
                SetCounts(job.Dto, request.PagesProcessed, request.ErrorCount, request.WarningCount, request.InfoCount);
                return Results.NoContent();
            }));

        agent.MapPost("report/pages", (string agentId, AgentReportPagesChunkRequestDto request) =>
            WithAssignment(state, agentId, request.JobId, request.AssignmentToken, job =>
            {
                job.Chunks[request.BatchIndex] = request.Pages;
                return Results.Ok(new AgentReportPagesChunkResponseDto
                {
                    BatchIndex = request.BatchIndex,
                    PagesStoredTotal = Math.Min(ServiceStubState.PagesStoredMax, job.Chunks.Values.Sum(c => c.Count)),
                    PagesStoredMax = ServiceStubState.PagesStoredMax
                });
            }));

        agent.MapPost("report", (string agentId, AgentReportRequestDto request) =>
            WithAssignment(state, agentId, request.JobId, request.AssignmentToken, job =>
            {
                var failed = string.Equals(request.Status, "Failed", StringComparison.OrdinalIgnoreCase);
                if (!failed && request.Status is not null && !string.Equals(request.Status, "Complete", StringComparison.OrdinalIgnoreCase))
                    return Error(400, "invalid-status", "status must be Complete or Failed.");

                var dto = job.Dto;
                SetCounts(dto, request.PagesProcessed, request.ErrorCount, request.WarningCount, request.InfoCount);
                dto.Status = failed ? CrawlJobStatus.Failed : CrawlJobStatus.Complete;
                dto.ErrorMessage = request.ErrorMessage;
                dto.TotalPages = request.PagesProcessed;
                dto.Pages = CrawlReportPageSelection.SelectPages(MergePages(job, request.Pages), ServiceStubState.PagesStoredMax, out _);
                QuasaZoGradeEnricher.ApplySiteGrade(dto);
                if (!failed)
                {
                    var site = CrawlSiteKeys.FromJob(dto);
                    var baseline = state.Jobs
                        .Where(j => j != job && j.Dto.Status == CrawlJobStatus.Complete && CrawlSiteKeys.FromJob(j.Dto) == site)
                        .MaxBy(j => j.Dto.CompletedAt);
                    if (baseline is not null)
                        dto.RunDiff = ServiceStubState.BuildRunDiff(dto, baseline.Dto);
                }

                dto.CompletedAt = DateTimeOffset.UtcNow;
                job.AssignmentToken = null;
                return Results.NoContent();
            }));
    }

    /// <summary>
    /// Chunked reports send the findings in the chunks and metadata-only pages in the final report;
    /// the chunk pages are stored, keeping the final report's highest severity where they lack one.
    /// </summary>
    private static List<CrawlPageResultDto> MergePages(StubJob job, List<CrawlPageResultDto>? reported)
    {
        if (job.Chunks.Count == 0)
            return reported ?? [];

        var pages = job.Chunks.Values.SelectMany(c => c).ToList();
        var severities = (reported ?? []).GroupBy(p => p.Url).ToDictionary(g => g.Key, g => g.First().HighestFindingSeverity);
        foreach (var page in pages)
            page.HighestFindingSeverity ??= severities.GetValueOrDefault(page.Url);
        return pages;
    }

    private static void SetCounts(CrawlJobSummaryDto dto, int pagesProcessed, int errors, int warnings, int info)
    {
        dto.PagesProcessed = pagesProcessed;
        dto.ErrorCount = errors;
        dto.WarningCount = warnings;
        dto.InfoCount = info;
    }

    private static IResult WithJob(ServiceStubState state, string id, Func<StubJob, IResult> action)
    {
        lock (state)
            return state.FindJob(id) is { } job ? action(job) : Error(404, "not-found", $"Run {id} was not found.");
    }

    /// <summary>Agent reports must name a running job of this agent and echo its assignment token.</summary>
    private static IResult WithAssignment(ServiceStubState state, string agentId, string jobId, string token, Func<StubJob, IResult> action) =>
        WithJob(state, jobId, job =>
            job.Dto.Status == CrawlJobStatus.Running && job.AgentId == agentId && job.AssignmentToken == token
                ? action(job)
                : Error(409, "assignment-mismatch", "The job is not running under this agent and assignment token."));

    private static IResult? CheckAgent(ServiceStubState state, HttpRequest http, string agentId, bool allowExpired)
    {
        var token = http.Headers[CredentialHeader].ToString();
        var reason = state.CheckCredential(token.Length > 0 ? token : BearerToken(http), agentId, allowExpired, out var parts, out var payload);
        return reason is null ? null : AuthError(reason, parts, payload);
    }

    private static AgentEnrollResponseDto Credential(ServiceStubState state, StubAgent agent, string? refreshSecret) => new()
    {
        AgentId = agent.AgentId,
        TenantId = ServiceStubState.TenantId,
        CredentialToken = state.IssueCredential(agent.AgentId, out var expires),
        ExpiresAtUtc = expires,
        RefreshSecret = refreshSecret,
        AgentName = agent.AgentName,
        AgentPoolId = agent.AgentPoolId
    };

    /// <summary>Copies the job so that the answer is written outside the lock; pages only when asked.</summary>
    private static CrawlJobDto Snapshot(CrawlJobDto job, bool includePages)
    {
        var copy = JsonSerializer.Deserialize<CrawlJobDto>(JsonSerializer.SerializeToUtf8Bytes(job, ApiJson.Options), ApiJson.Options)!;
        if (!includePages)
            copy.Pages = null;
        return copy;
    }

    /// <summary>The cursor is the numeric offset of the next item; null when nothing follows.</summary>
    private static (List<T> Items, string? NextCursor) Page<T>(List<T> all, int? limit, string? cursor)
    {
        var offset = int.TryParse(cursor, out var parsed) ? Math.Max(0, parsed) : 0;
        var take = Math.Max(1, limit ?? DefaultPageLimit);
        return (all.Skip(offset).Take(take).ToList(), offset + take < all.Count ? (offset + take).ToString() : null);
    }

    private static string? BearerToken(HttpRequest http)
    {
        var value = http.Headers.Authorization.ToString();
        return value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && value[7..].Trim().Length > 0 ? value[7..].Trim() : null;
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new ApiErrorDto { Error = message, Code = code }, statusCode: status);

    private static IResult AuthError(string reason, int parts = 0, AgentCredentialDiagnostics.PayloadSummary? payload = null) =>
        Results.Json(AgentCredentialDiagnostics.BuildAuthError(reason, parts, payload), statusCode: 401);
}
