using QuasaZo.Crawling;
using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// Sends rate-limited crawl progress updates to the hosted control plane using the claim token.
/// Throttled updates are fire-and-forget so a slow control plane cannot stall the crawl; final
/// updates before completion are flushed so the dashboard reflects the complete page count.
/// </summary>
internal sealed class AgentProgressReporter : IAsyncDisposable
{
    private readonly AgentApiClient _apiClient;
    private readonly string _credentialToken;
    private readonly AgentClaimResponseDto _claim;
    private readonly TimeSpan _minInterval;
    private readonly ILogger _logger;

    private CrawlProgressUpdate? _latest;
    private bool _completed;
    private readonly object _lock = new();
    private DateTimeOffset _lastSentAt = DateTimeOffset.MinValue;
    private Task _inflight = Task.CompletedTask;

    public AgentProgressReporter(
        AgentApiClient apiClient,
        string credentialToken,
        AgentClaimResponseDto claim,
        TimeSpan minInterval,
        ILogger logger)
    {
        _apiClient = apiClient;
        _credentialToken = credentialToken;
        _claim = claim;
        _minInterval = minInterval;
        _logger = logger;
    }

    /// <summary>Stops progress reporting once the crawl is done so late callbacks are ignored.</summary>
    public void Complete()
    {
        lock (_lock)
        {
            _completed = true;
            _latest = null;
        }
    }

    /// <summary>Captures the latest crawl counters and sends an update if the throttle interval elapsed.</summary>
    public void OnUpdate(CrawlProgressUpdate update)
    {
        // Unlocked fast-path check. Complete() clears _latest under the lock, so a racing update
        // is still dropped later.
        if (_completed)
            return;

        lock (_lock)
            _latest = update;

        var shouldSend = false;
        lock (_lock)
        {
            // _lastSentAt is only stamped when a send actually takes the snapshot, so bursts
            // before then can queue several chained sends. Each one sends whatever is newest at
            // that time.
            if (_latest is not null && DateTimeOffset.UtcNow - _lastSentAt >= _minInterval)
                shouldSend = true;
        }

        if (shouldSend)
            _ = FlushCoreAsync();
    }

    /// <summary>Awaits the most recent captured update. Safe to call repeatedly.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
        => await FlushCoreAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Each send is chained after the previous in-flight one, so reports reach the API in order and
    /// never overlap.
    /// </summary>
    private Task FlushCoreAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _inflight = SendLatestAsync(_inflight, cancellationToken);
            return _inflight;
        }
    }

    /// <summary>
    /// A failure in the prior send is logged and swallowed so that one bad report does not block
    /// later ones.
    /// </summary>
    private async Task SendLatestAsync(Task prior, CancellationToken cancellationToken)
    {
        if (_completed)
            return;

        try
        {
            await prior.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Prior progress report task failed.");
        }

        // Checked again after waiting because Complete() may have been called while the prior send
        // ran.
        if (_completed)
            return;

        CrawlProgressUpdate snapshot;
        lock (_lock)
        {
            if (_latest is null)
                return;

            snapshot = _latest;
            // Stamped before the network call so the throttle also counts time spent in flight.
            _lastSentAt = DateTimeOffset.UtcNow;
        }

        var request = new AgentReportProgressRequestDto
        {
            JobId               = _claim.JobId,
            AssignmentToken     = _claim.AssignmentToken,
            PagesProcessed      = snapshot.PagesProcessed,
            ErrorCount          = snapshot.ErrorCount,
            WarningCount        = snapshot.WarningCount,
            InfoCount           = snapshot.InfoCount,
        };

        var accepted = await _apiClient.TryReportProgressAsync(
                _credentialToken,
                request,
                cancellationToken)
            .ConfigureAwait(false);

        if (!accepted)
            _logger.LogDebug(
                "Progress report not accepted for job {JobId} at {PagesProcessed} pages.",
                _claim.JobId,
                snapshot.PagesProcessed);
    }

    /// <summary>
    /// After Complete() nothing is flushed, because the final state has already been reported by
    /// other means.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_completed)
            return;

        await FlushAsync().ConfigureAwait(false);
    }
}
