/*
 * Runs a local SEO crawl from the command line. Optional CLI arguments are merged over
 * appsettings.json defaults, the sitemap URL is validated and the output directory is created. The
 * crawl then runs through an HTTP client wrapped in SsrfBlockingHandler, and the code writes an
 * HTML report plus a snapshot that the next run compares against. RunAsync resolves the options
 * and hands off to RunCoreAsync, turning any exception that escapes into an "Error:" line and exit
 * code 1. Crawl logging goes to the error writer through TextWriterLoggerProvider, whose loggers
 * share one lock.
 */
using System.CommandLine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using QuasaZo.Checking;
using QuasaZo.Config;
using QuasaZo.Crawling;
using QuasaZo.Models;
using QuasaZo.Reporting;

namespace QuasaZo.Cli;

internal static class LocalCrawlCommand
{
    /// <summary>
    /// Runs a local crawl that behaves identically to invoking the root command with
    /// <paramref name="sitemapArg"/> as its single argument. <paramref name="outputArg"/> and
    /// <paramref name="maxPagesArg"/> are only present when the user interacted with the hidden
    /// <c>--output</c> / <c>--max-pages</c> escape-hatch options.
    /// </summary>
    public static async Task<int> RunAsync(
        string? sitemapArg,
        string? outputArg,
        int? maxPagesArg,
        bool quiet,
        TextWriter output,
        TextWriter error)
    {
        // Option resolution and loading appsettings.json happen outside the try block, so a
        // failure there propagates out of RunAsync instead of becoming exit code 1.
        var options = ResolveOptions(sitemapArg, outputArg, maxPagesArg, LoadDefaults());

        try
        {
            return await RunCoreAsync(options, quiet, output, error).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the exception message is printed, not the stack trace; this catches failures
            // from crawling, report writing and snapshot saving alike.
            error.WriteLine($"Error: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Maps root-command CLI inputs onto <see cref="QuasaZoOptions"/>. Only the sitemap URL is
    /// positional; everything else keeps its appsettings.json default unless an explicit
    /// non-null argument overrides it.
    /// </summary>
    internal static QuasaZoOptions ResolveOptions(
        string? sitemapArg,
        string? outputArg,
        int? maxPagesArg,
        QuasaZoOptions defaults)
    {
        ArgumentNullException.ThrowIfNull(defaults);

        // A null sitemap argument becomes an empty string, which RunCoreAsync rejects. A
        // whitespace-only output argument falls back to the default path. An explicit --max-pages
        // 0 overrides the default and means uncapped. Every other field is copied unchanged from
        // the defaults.
        return new QuasaZoOptions
        {
            SitemapUrl = sitemapArg?.Trim() ?? string.Empty,
            OutputPath = !string.IsNullOrWhiteSpace(outputArg) ? outputArg.Trim() : defaults.OutputPath,
            MaxConcurrency = defaults.MaxConcurrency,
            LinkCheckMaxConcurrency = defaults.LinkCheckMaxConcurrency,
            MaxPages = maxPagesArg ?? defaults.MaxPages,
            TimeoutSeconds = defaults.TimeoutSeconds,
            MaxFetchRetries = defaults.MaxFetchRetries,
            ExecutionMode = defaults.ExecutionMode,
            AgentPoolId = defaults.AgentPoolId
        };
    }

    /// <summary>
    /// Emits a stderr note when the effective crawl scope is uncapped, i.e. when
    /// <c>MaxPages</c> is zero or negative.
    /// </summary>
    internal static void WriteUncappedMaxPagesWarning(QuasaZoOptions options, TextWriter error)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(error);

        // Any value of zero or below counts as uncapped, the same rule the banner uses to print
        // "unlimited".
        if (options.MaxPages > 0)
        {
            return;
        }

        error.WriteLine(
            "Warning: --max-pages is uncapped (0); the crawl will fetch every URL in the sitemap. " +
            "Pass --max-pages <n> to limit.");
    }

    private static QuasaZoOptions LoadDefaults()
    {
        // The base path is the application directory, not the working directory. Because the file
        // is optional, a missing appsettings.json yields an empty configuration rather than an
        // error.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        // A missing "QuasaZo" section makes Get return null, so the options fall back to a fresh
        // QuasaZoOptions with its own property defaults.
        return configuration
            .GetSection("QuasaZo")
            .Get<QuasaZoOptions>() ?? new QuasaZoOptions();
    }

    private static async Task<int> RunCoreAsync(
        QuasaZoOptions options,
        bool quiet,
        TextWriter output,
        TextWriter error)
    {
        if (string.IsNullOrWhiteSpace(options.SitemapUrl))
        {
            error.WriteLine("Error: No sitemap URL configured.");
            error.WriteLine("Usage: quasazo --sitemap <url> [--output <path>] [--max-pages <n>] [--quiet]");
            error.WriteLine("Cloud commands: quasazo sites list | runs list | scan start --sitemap <url>");
            return 1;
        }

        // Relative values such as "sitemap.xml" fail here because only absolute URIs are accepted.
        if (!Uri.TryCreate(options.SitemapUrl, UriKind.Absolute, out var sitemapUri))
        {
            error.WriteLine($"Error: '{options.SitemapUrl}' is not a valid absolute URL.");
            return 1;
        }

        // The warning goes to the error writer even in quiet mode.
        WriteUncappedMaxPagesWarning(options, error);

        if (!quiet)
        {
            output.WriteLine("SEO Checker");
            output.WriteLine($"Sitemap : {sitemapUri}");
            output.WriteLine($"Output  : {options.OutputPath}");
            output.WriteLine($"Max pages : {(options.MaxPages <= 0 ? "unlimited" : options.MaxPages.ToString(System.Globalization.CultureInfo.InvariantCulture))}");
            output.WriteLine($"Threads : {options.MaxConcurrency}");
            output.WriteLine($"Link checks : {options.LinkCheckMaxConcurrency}");
            output.WriteLine();
        }

        try
        {
            // The directory is created before any network work, so a bad output path fails before
            // crawling starts.
            EnsureOutputDirectory(options.OutputPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            error.WriteLine("Error: Could not create output directory for '" + options.OutputPath + "': " + ex.Message);
            return 1;
        }

        // Automatic redirects are disabled on the inner handler, so a redirect response comes back
        // up through the blocking handler instead of being followed beneath it, where the new
        // target would not pass through the blocking handler.
        var handler = new SsrfBlockingHandler(UrlGuardMode.BlockPrivate)
        {
            InnerHandler = new HttpClientHandler { AllowAutoRedirect = false }
        };
        // The client-wide timeout is disabled; TimeoutSeconds is passed to PageFetcher and
        // SitemapParser instead.
        using var httpClient = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("QuasaZo/1.0");

        // One fetcher instance is shared by the default check set and the crawler.
        var pageFetcher = new PageFetcher(httpClient, options.MaxFetchRetries, options.TimeoutSeconds);
        var checks = CrawlCheckSet.CreateDefault(pageFetcher, options.LinkCheckMaxConcurrency);
        // In quiet mode, informational crawl logs are suppressed and only warnings and above reach
        // the error writer.
        var logLevel = quiet ? LogLevel.Warning : LogLevel.Information;
        using var loggerFactory = CreateCrawlLoggerFactory(error, logLevel);
        var crawler = new Crawler(
            new SitemapParser(httpClient, options.MaxFetchRetries, options.TimeoutSeconds),
            pageFetcher,
            checks,
            loggerFactory.CreateLogger<Crawler>(),
            options.MaxConcurrency,
            options.MaxPages);

        if (!quiet)
        {
            output.WriteLine("Crawling...");
        }

        var (results, summary) = await crawler.CrawlAsync(sitemapUri).ConfigureAwait(false);

        if (!quiet)
        {
            output.WriteLine();
        }
        // The summary line is printed even in quiet mode; only the blank lines around it are
        // suppressed.
        output.WriteLine($"Crawl complete: {summary.TotalPages} pages, {summary.ErrorCount} errors, {summary.WarningCount} warnings, {summary.InfoCount} info");
        if (!quiet)
        {
            output.WriteLine();
        }

        if (!quiet)
        {
            output.WriteLine("Generating report...");
        }

        // The previous snapshot is loaded before the new one is saved further down, so the delta
        // compares against the prior run.
        var snapshotPath = SeoReportSnapshotBuilder.GetSnapshotPath(options.OutputPath);
        var previousSnapshot = await SeoReportSnapshotBuilder.TryLoadAsync(snapshotPath).ConfigureAwait(false);
        var currentSnapshot = SeoReportSnapshotBuilder.FromCrawl(summary, results);
        var delta = SeoReportSnapshotBuilder.Compare(previousSnapshot, currentSnapshot);
        // The delta line appears only when a previous snapshot exists. The format "+0;-#;0" prints
        // positives with a plus sign, negatives with a minus and zero as "0", so 3 becomes "+3"
        // and -2 becomes "-2".
        if (!quiet && delta is not null && previousSnapshot is not null)
        {
            var baselineTime = previousSnapshot.CrawledAt.ToString("yyyy-MM-dd HH:mm");
            var deltaSummary =
                $"vs previous ({baselineTime} UTC): "
                + $"Δ pages {delta.DeltaTotalPages:+0;-#;0}, errors {delta.DeltaErrors:+0;-#;0}, "
                + $"warnings {delta.DeltaWarnings:+0;-#;0}, info {delta.DeltaInfo:+0;-#;0}, "
                + $"clean {delta.DeltaClean:+0;-#;0}; "
                + $"new {delta.NewFindings.Count}, resolved {delta.ResolvedFindings.Count}";
            output.WriteLine(deltaSummary);
        }

        var html = new HtmlReporter().Generate(
            summary,
            results,
            delta,
            previousSnapshot?.CrawledAt,
            Path.GetFileName(snapshotPath));

        // The report is written before the snapshot is saved. If writing the report throws, the
        // old snapshot stays in place and remains the baseline for the next run.
        await File.WriteAllTextAsync(options.OutputPath, html).ConfigureAwait(false);
        await SeoReportSnapshotBuilder.SaveAsync(snapshotPath, currentSnapshot).ConfigureAwait(false);

        output.WriteLine($"Report written to: {Path.GetFullPath(options.OutputPath)}");
        if (!quiet)
        {
            output.WriteLine($"Snapshot written to: {Path.GetFullPath(snapshotPath)}");
        }

        // Exit code 1 signals that the crawl found at least one error-level finding. Zero errors
        // gives 0 even when there are warnings.
        return summary.ErrorCount > 0 ? 1 : 0;
    }

    internal static void EnsureOutputDirectory(string outputPath)
    {
        // Surface real I/O / permission / path errors with actionable messages instead of a generic
        // "Unexpected error". Path.GetFullPath normalises the output path and throws ArgumentException
        // for unsupported characters (eg stray quotes in shells).
        var fullPath = Path.GetFullPath(outputPath);
        // Path.GetDirectoryName returns null for a root path. Nothing is created in that case. A
        // plain file name such as "report.html" resolves under the current directory, and
        // CreateDirectory leaves an existing directory untouched.
        var dir = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrEmpty(dir))
        {
            return;
        }

        Directory.CreateDirectory(dir);
    }

    internal static ILoggerFactory CreateCrawlLoggerFactory(
        TextWriter error,
        LogLevel minLevel = LogLevel.Information)
    {
        ArgumentNullException.ThrowIfNull(error);

        // ClearProviders removes any default providers, so log output goes only to the given
        // writer. Both the factory minimum and the provider use minLevel.
        return LoggerFactory.Create(builder =>
        {
            builder.ClearProviders();
            builder.AddProvider(new TextWriterLoggerProvider(error, minLevel));
            builder.SetMinimumLevel(minLevel);
        });
    }
}

/// <summary>
/// Supplies loggers that write plain text lines to a caller-supplied TextWriter, filtered by a
/// minimum level.
/// </summary>
internal sealed class TextWriterLoggerProvider : ILoggerProvider
{
    private readonly TextWriter _writer;
    private readonly LogLevel _minLevel;
    /// <summary>
    /// Every logger this provider creates receives the same lock object, so writes from concurrent
    /// crawl tasks never interleave within one entry.
    /// </summary>
    private readonly object _gate = new();

    public TextWriterLoggerProvider(TextWriter writer, LogLevel minLevel = LogLevel.Information)
    {
        ArgumentNullException.ThrowIfNull(writer);

        _writer = writer;
        _minLevel = minLevel;
    }

    public ILogger CreateLogger(string categoryName) =>
        new TextWriterLogger(categoryName, _writer, _minLevel, _gate);

    public void Dispose()
    {
        // The caller owns the TextWriter's lifetime; the provider only writes to it.
    }

    private sealed class TextWriterLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly TextWriter _writer;
        private readonly LogLevel _minLevel;
        private readonly object _gate;

        public TextWriterLogger(string categoryName, TextWriter writer, LogLevel minLevel, object gate)
        {
            _categoryName = categoryName;
            _writer = writer;
            _minLevel = minLevel;
            _gate = gate;
        }

        /// <summary>
        /// Scopes are not supported; returning null makes scope usage a no-op.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// LogLevel.None is never enabled, even when it is at or above the minimum.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && logLevel >= _minLevel;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The formatter is checked only after the level check, so disabled calls return before
            // it is inspected.
            ArgumentNullException.ThrowIfNull(formatter);

            var message = formatter(state, exception);
            // An entry with an empty message and no exception produces no output at all.
            if (string.IsNullOrEmpty(message) && exception is null)
            {
                return;
            }

            // Each entry is written as "level: category[eventId] message", e.g. "warn:
            // Category[12] text", with the exception text on following lines. The writer is
            // flushed after every entry so output appears immediately.
            lock (_gate)
            {
                _writer.Write(FormatLogLevel(logLevel));
                _writer.Write(": ");
                _writer.Write(_categoryName);
                _writer.Write('[');
                _writer.Write(eventId.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _writer.Write("] ");
                _writer.WriteLine(message);
                if (exception is not null)
                {
                    _writer.WriteLine(exception.ToString());
                }

                _writer.Flush();
            }
        }

        /// <summary>
        /// Levels outside the six named ones fall back to the lowercase enum name.
        /// </summary>
        private static string FormatLogLevel(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Trace => "trce",
            LogLevel.Debug => "dbug",
            LogLevel.Information => "info",
            LogLevel.Warning => "warn",
            LogLevel.Error => "fail",
            LogLevel.Critical => "crit",
            _ => logLevel.ToString().ToLowerInvariant()
        };
    }
}
