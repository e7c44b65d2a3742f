/*
 * A hosted service that first settles on a credential and agent id, then runs two loops at once: a
 * heartbeat loop and a claim loop that owns every change to the credential. The claim loop writes
 * the token, the refresh secret and the working flag, and the heartbeat loop only reads them,
 * picking up a refreshed credential on its next round. Heartbeats start only after bootstrap
 * succeeds and are cancelled and awaited whenever the claim loop ends, whether the host is
 * stopping or a refusal needs an operator. A failed bootstrap stops the whole application before
 * any heartbeat is sent.
 */
using Microsoft.Extensions.Options;
using QuasaZo.Crawling;
using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// The agent's work loop: gets a credential, keeps heartbeats going on their own cadence, and
/// claims, crawls and reports one job at a time. A claim refused for authentication either enters
/// recovery (refresh or back off while heartbeats go on) or stops the host, as
/// <see cref="AgentRunnerAuthDecision"/> decides.
/// </summary>
internal sealed class AgentRunner : BackgroundService
{
    private readonly AgentApiClient _api;
    private readonly AgentCrawlExecutor _executor;
    private readonly AgentRunnerOptions _options;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<AgentRunner> _logger;

    // Read by the heartbeat loop while the claim loop may replace them.
    private volatile string _credentialToken = string.Empty;
    private volatile string? _refreshSecret;
    private volatile bool _working;
    /// <summary>
    /// Passed by ref to the expiry warnings so each urgency level is logged once. Only the claim
    /// loop reads or writes it, so it needs no volatile.
    /// </summary>
    private CredentialExpiryUrgency _lastLoggedUrgency = CredentialExpiryUrgency.None;

    public AgentRunner(
        AgentApiClient api,
        AgentCrawlExecutor executor,
        IOptions<AgentRunnerOptions> options,
        IHostApplicationLifetime lifetime,
        ILogger<AgentRunner> logger)
    {
        _api = api;
        _executor = executor;
        _options = options.Value;
        _lifetime = lifetime;
        _logger = logger;
    }

    /// <summary>
    /// StopApplication is needed because a BackgroundService that simply returns leaves the host
    /// running with no work.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!await BootstrapCredentialAsync(stoppingToken).ConfigureAwait(false))
        {
            _lifetime.StopApplication();
            return;
        }

        // Linked to the host token and cancelled in the finally below, so heartbeats also stop
        // when the claim loop returns after a StopRunner decision.
        using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var heartbeats = RunHeartbeatsAsync(heartbeatCts.Token);
        try
        {
            await RunClaimLoopAsync(stoppingToken).ConfigureAwait(false);
        }
        finally
        {
            // Cancel first, then await. The heartbeat loop ends by throwing
            // OperationCanceledException from its delay or request, and that exception is
            // swallowed here. Any other exception from the heartbeat task still propagates.
            heartbeatCts.Cancel();
            try
            {
                await heartbeats.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// The token file wins over configuration because it holds the latest refreshed credential;
    /// without either, the one-time enrollment token is spent and its credential persisted.
    /// </summary>
    private async Task<bool> BootstrapCredentialAsync(CancellationToken cancellationToken)
    {
        // A blank configured token counts as absent and falls through to enrollment; a configured
        // token is trimmed before use.
        var token = AgentCredentialTokenFile.TryRead(_options.CredentialTokenFile)
                    ?? (string.IsNullOrWhiteSpace(_options.CredentialToken) ? null : _options.CredentialToken.Trim());
        // This is the configured secret; AdoptCredential replaces it when the service issues a new
        // one.
        _refreshSecret = _options.RefreshSecret;
        // May still be empty here. Enrollment or the credential payload can fill it below.
        _api.AgentId = _options.AgentId ?? string.Empty;

        if (token is not null)
        {
            _credentialToken = token;
        }
        else if (string.IsNullOrWhiteSpace(_options.EnrollmentToken))
        {
            _logger.LogError(
                "No agent credential: set QuasaZoAgent:EnrollmentToken, QuasaZoAgent:CredentialToken or QuasaZoAgent:CredentialTokenFile.");
            return false;
        }
        else
        {
            // Returns null when every attempt fails or the enrollment token is refused, because
            // the API client hands back no body on a refusal.
            var enrolled = await _api.EnrollAsync(
                _options.EnrollmentToken,
                new AgentEnrollRequestDto
                {
                    AgentId = _options.AgentId,
                    AgentName = _options.AgentName,
                    AgentPoolId = _options.AgentPoolId,
                },
                cancellationToken).ConfigureAwait(false);
            if (enrolled is null || string.IsNullOrWhiteSpace(enrolled.CredentialToken))
            {
                _logger.LogError("Enrollment with {ApiBaseUrl} failed.", _options.ApiBaseUrl);
                return false;
            }

            // AdoptCredential stores the token, takes the issued agent id over any configured one
            // and persists the token when a file is configured.
            AdoptCredential(enrolled);
            _logger.LogInformation(
                "Enrolled as agent {AgentId} of tenant {TenantId}; credential {Fingerprint} expires at {ExpiresAtUtc:u}.",
                enrolled.AgentId,
                enrolled.TenantId,
                AgentCredentialDiagnostics.TokenFingerprint(enrolled.CredentialToken),
                enrolled.ExpiresAtUtc);
        }

        // The credential payload is only a fallback. A configured or enrollment-issued agent id is
        // never overwritten by it.
        if (string.IsNullOrWhiteSpace(_api.AgentId)
            && AgentCredentialDiagnostics.TryReadPayloadSummary(_credentialToken, out var payload) && payload is not null)
            _api.AgentId = payload.AgentId;

        // Every agent route embeds this id, so an empty id would produce paths like
        // api/agents//claim; the runner stops instead.
        if (string.IsNullOrWhiteSpace(_api.AgentId))
        {
            _logger.LogError(
                "The agent id is unknown: set QuasaZoAgent:AgentId for credential {Credential}.",
                AgentCredentialDiagnostics.SummarizeToken(_credentialToken));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Blank fields in the issued response keep the current agent id and refresh secret, so a
    /// refresh that returns no new secret still allows the next one. A failed file write is only
    /// logged, and the new token is used in memory either way.
    /// </summary>
    private void AdoptCredential(AgentEnrollResponseDto issued)
    {
        _credentialToken = issued.CredentialToken.Trim();
        if (!string.IsNullOrWhiteSpace(issued.AgentId))
            _api.AgentId = issued.AgentId;
        if (!string.IsNullOrWhiteSpace(issued.RefreshSecret))
            _refreshSecret = issued.RefreshSecret;
        if (!string.IsNullOrWhiteSpace(_options.CredentialTokenFile)
            && !AgentCredentialTokenFile.TryWrite(_options.CredentialTokenFile, _credentialToken))
            _logger.LogWarning("Could not write the credential to {CredentialTokenFile}.", _options.CredentialTokenFile);
    }

    /// <summary>
    /// Returns false on a refusal or when no answer came after the retries, and leaves the current
    /// credential in place. On success the urgency is reset so that expiry warnings start over for
    /// the new credential.
    /// </summary>
    private async Task<bool> TryRefreshCredentialAsync(CancellationToken cancellationToken)
    {
        var refreshed = await _api.TryRefreshCredentialAsync(_credentialToken, _refreshSecret, cancellationToken)
            .ConfigureAwait(false);
        if (!refreshed.Success)
        {
            _logger.LogWarning(
                "Credential refresh failed ({Reason}). {Hint}",
                refreshed.AuthError?.Reason ?? "no answer",
                refreshed.AuthError?.Hint);
            return false;
        }

        AdoptCredential(refreshed.Issued!);
        _lastLoggedUrgency = CredentialExpiryUrgency.None;
        _logger.LogInformation(
            "Credential refreshed; {Fingerprint} expires at {ExpiresAtUtc:u}.",
            AgentCredentialDiagnostics.TokenFingerprint(_credentialToken),
            refreshed.Issued!.ExpiresAtUtc);
        return true;
    }

    /// <summary>Heartbeats go on during crawls and recovery, so the fleet view keeps the agent.</summary>
    private async Task RunHeartbeatsAsync(CancellationToken cancellationToken)
    {
        // Clamped to at least one second, so a configured 0 or a negative value gives a 1 s
        // cadence.
        var interval = TimeSpan.FromSeconds(Math.Max(1, _options.HeartbeatIntervalSeconds));
        while (!cancellationToken.IsCancellationRequested)
        {
            // Reads the token and working flag afresh on each round. A failed heartbeat is only
            // logged; recovery is driven by claim refusals alone.
            var heartbeat = await _api.TryHeartbeatAsync(
                _credentialToken,
                new AgentHeartbeatRequestDto { Status = _working ? "working" : "idle", Version = AgentMetadata.Version },
                cancellationToken).ConfigureAwait(false);
            if (heartbeat.Success)
                _logger.LogInformation("Heartbeat sent ({Status}).", _working ? "working" : "idle");
            else
                _logger.LogWarning(
                    "Heartbeat refused ({Reason}). {Hint}",
                    heartbeat.AuthError?.Reason ?? "no answer",
                    heartbeat.AuthError?.Hint);

            // On cancellation this delay throws, which is how the loop normally ends.
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RunClaimLoopAsync(CancellationToken cancellationToken)
    {
        // Also clamped to at least one second.
        var pollInterval = TimeSpan.FromSeconds(Math.Max(1, _options.PollIntervalSeconds));
        while (!cancellationToken.IsCancellationRequested)
        {
            AgentCredentialExpiryWarnings.LogIfNeeded(_logger, _credentialToken, ref _lastLoggedUrgency);
            // The outcome is ignored: after a failed proactive refresh the claim still goes out
            // with the old token, and a refusal is handled below.
            if (AgentCredentialRefreshPolicy.ShouldRefreshProactively(_credentialToken, DateTimeOffset.UtcNow))
                await TryRefreshCredentialAsync(cancellationToken).ConfigureAwait(false);

            var attempt = await _api.TryClaimAsync(
                _credentialToken,
                new AgentClaimRequestDto { AgentPoolId = _options.AgentPoolId },
                cancellationToken).ConfigureAwait(false);

            // Order matters: first the stop decision, then one refresh attempt for an
            // expired-token reason, and only then the recovery backoff.
            if (attempt.IsAuthFailure)
            {
                var authError = attempt.AuthError!;
                _logger.LogWarning("Claim refused ({Reason}): {Error} {Hint}", authError.Reason, authError.Error, authError.Hint);
                if (AgentRunnerAuthDecision.EvaluateClaimAuthFailure(authError) == AgentClaimAuthAction.StopRunner)
                {
                    _logger.LogCritical("Stopping the agent: reason {Reason} needs an operator.", authError.Reason);
                    _lifetime.StopApplication();
                    return;
                }

                // A successful refresh skips the backoff and claims again at once with the new
                // token.
                if (AgentCredentialRefreshPolicy.IsTokenExpiredClaimFailure(authError)
                    && await TryRefreshCredentialAsync(cancellationToken).ConfigureAwait(false))
                    continue;

                // Clamped to at least one second, so a configuration of 0 cannot turn recovery
                // into a tight loop of refused claims.
                var backoff = TimeSpan.FromSeconds(Math.Max(1, _options.CredentialRecoveryBackoffSeconds));
                _logger.LogWarning("Credential recovery: next claim in {Seconds} s; heartbeats go on.", backoff.TotalSeconds);
                await Task.Delay(backoff, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // A claim lacking a job id or assignment token is treated like no job and waits out
            // the poll interval. After a job the loop claims again at once, without waiting.
            if (attempt.Claim is { Claimed: true, JobId: not null, AssignmentToken: not null } claim)
            {
                await RunJobAsync(claim, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Reached when no job was offered or the claim got no answer after the retries.
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RunJobAsync(AgentClaimResponseDto claim, CancellationToken cancellationToken)
    {
        // Covers the crawl, any chunk uploads and the final report, and is reset in the finally
        // even when the job throws or is cancelled.
        _working = true;
        try
        {
            // Read once for the whole job. The claim loop awaits this method, so no refresh can
            // replace the credential while the job runs.
            var token = _credentialToken;
            _logger.LogInformation("Claimed job {JobId}: {SitemapUrl}.", claim.JobId, claim.Options?.SitemapUrl);

            CrawlExecutionResult result;
            // The reporter is flushed and then completed before the using block disposes it, and
            // all of this happens before the final report is built.
            await using (var reporter = new AgentProgressReporter(
                             _api, token, claim, TimeSpan.FromSeconds(_options.ProgressReportIntervalSeconds), _logger))
            {
                result = await _executor.ExecuteAsync(
                    claim.Options, new Progress<CrawlProgressUpdate>(reporter.OnUpdate), cancellationToken).ConfigureAwait(false);
                await reporter.FlushAsync(cancellationToken).ConfigureAwait(false);
                reporter.Complete();
            }

            // The pattern in the claim loop guarantees that both values are non-null here.
            var report = new AgentReportRequestDto { JobId = claim.JobId!, AssignmentToken = claim.AssignmentToken! };
            // A failure report carries only its status and message; page counts and pages keep
            // their defaults.
            if (!result.IsSuccess)
            {
                report.Status = "Failed";
                report.ErrorMessage = result.ErrorMessage;
                _logger.LogWarning("Job {JobId} failed: {ErrorMessage}", claim.JobId, result.ErrorMessage);
            }
            else
            {
                var summary = result.Summary!;
                report.Status = "Complete";
                report.PagesProcessed = summary.TotalPages;
                report.ErrorCount = summary.ErrorCount;
                report.WarningCount = summary.WarningCount;
                report.InfoCount = summary.InfoCount;
                report.Pages = await BuildReportPagesAsync(token, claim, summary.TotalPages,
                    AgentPageResultMapper.ToDtos(result.Results), cancellationToken).ConfigureAwait(false);
            }

            // Acceptance is only logged; either way the claim loop goes on to the next claim.
            var accepted = await _api.TryReportAsync(token, report, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Report for job {JobId} ({Status}, {Pages} pages) {Outcome}.",
                claim.JobId,
                report.Status,
                report.PagesProcessed,
                accepted ? "accepted" : "not accepted");
        }
        finally
        {
            _working = false;
        }
    }

    /// <summary>
    /// Large crawls send their pages first in chunks, while the assignment is still valid, and the
    /// final report then carries metadata only; smaller ones send a selected page list.
    /// </summary>
    private async Task<List<CrawlPageResultDto>?> BuildReportPagesAsync(
        string token,
        AgentClaimResponseDto claim,
        int pagesProcessed,
        List<CrawlPageResultDto>? pages,
        CancellationToken cancellationToken)
    {
        // Without a page list, or below the configured size threshold, the pages ride inside the
        // final report after selection and trimming.
        if (pages is null || !AgentChunkedReport.ShouldUseChunkedUpload(pages.Count, _options.ChunkedReportAbovePageCount))
        {
            var selected = AgentReportPages.BuildForReport(
                pages, pagesProcessed, _options.MaxReportPages, _options.MaxFindingsPerReportPage,
                out var truncated, out var summaryOnly);
            if (truncated || summaryOnly)
                _logger.LogInformation(
                    "Report for job {JobId} is trimmed (truncated: {Truncated}, summary only: {SummaryOnly}).",
                    claim.JobId, truncated, summaryOnly);
            return selected;
        }

        // The chunks are materialized so the count is known for TotalBatches. For three chunks the
        // indexes sent are 0, 1 and 2, each with TotalBatches 3.
        var chunks = AgentChunkedReport.SplitIntoChunks(pages, _options.PagesPerReportChunk).ToList();
        for (var i = 0; i < chunks.Count; i++)
        {
            var stored = await _api.TryReportPagesChunkAsync(
                token,
                new AgentReportPagesChunkRequestDto
                {
                    JobId = claim.JobId!,
                    AssignmentToken = claim.AssignmentToken!,
                    BatchIndex = i,
                    TotalBatches = chunks.Count,
                    Pages = AgentChunkedReport.ForChunkUpload(chunks[i], _options.MaxFindingsPerReportPage),
                },
                cancellationToken).ConfigureAwait(false);
            // A chunk that was not stored is logged but does not stop the rest: later chunks and
            // the final report are still sent.
            if (stored is null)
                _logger.LogWarning("Page chunk {BatchIndex} of {TotalBatches} for job {JobId} was not stored.", i, chunks.Count, claim.JobId);
        }

        return AgentChunkedReport.ForChunkUploadMetadataOnly(pages);
    }
}
