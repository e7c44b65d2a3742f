/*
 * Builds the cloud half of the command tree with System.CommandLine: the sites, runs, diff,
 * findings and scan groups. Each leaf subcommand's action hands CloudCliActions.RunAsync the
 * shared host, the shared CloudCliGlobals, the parse result and a lambda. That lambda receives a
 * client, a json value and a token, reads the parsed arguments and options, and forwards them to
 * one CloudCliActions method with host.Out as the writer. Some checks need more than the parser
 * can do, such as an enum name or two options that must go together. For those, the lambda writes
 * to host.Error and returns 1 before any client method is called.
 */
using System.CommandLine;
using QuasaZo.ApiClient;
using QuasaZo.Shared;

namespace QuasaZo.Cli;

internal static class CloudCliCommands
{
    /// <summary>
    /// Registers the global options on the root first and then the five groups. The returned
    /// globals object is the same instance captured by every action, so the caller can read --json
    /// and the API overrides from a parse result with it.
    /// </summary>
    public static CloudCliGlobals AddTo(RootCommand root, CliAppHost host)
    {
        var globals = new CloudCliGlobals();
        // These options are Recursive and sit on the root, so they are accepted after any
        // subcommand, for example "runs list --json".
        globals.AddTo(root);
        root.Subcommands.Add(CreateSitesCommand(host, globals));
        root.Subcommands.Add(CreateRunsCommand(host, globals));
        root.Subcommands.Add(CreateDiffCommand(host, globals));
        root.Subcommands.Add(CreateFindingsCommand(host, globals));
        root.Subcommands.Add(CreateScanCommand(host, globals));

        return globals;
    }

    /// <summary>
    /// "sites list" has no options or arguments of its own. Its action forwards only the json value
    /// and token that RunAsync gives the lambda.
    /// </summary>
    private static Command CreateSitesCommand(CliAppHost host, CloudCliGlobals globals)
    {
        var sites = new Command("sites", "List sites from the Agent API.");
        var list = new Command("list", "List sites for the authenticated tenant.");
        // The action's cancellation token goes to RunAsync. The lambda passes on the ct it is
        // given rather than capturing this one.
        list.SetAction((parseResult, cancellationToken) =>
            CloudCliActions.RunAsync(host, globals, parseResult,
                (client, json, ct) => CloudCliActions.ListSitesAsync(client, json, host.Out, ct),
                cancellationToken));
        sites.Subcommands.Add(list);
        return sites;
    }

    /// <summary>
    /// Runs group with list, get and summary. Get and summary each declare their own runId
    /// Argument, and each action reads back the exact instance it registered, because GetValue
    /// looks values up by symbol.
    /// </summary>
    private static Command CreateRunsCommand(CliAppHost host, CloudCliGlobals globals)
    {
        var runs = new Command("runs", "Read crawl run history from the Agent API.");
        var siteOption = new Option<string?>("--site")
        {
            Description = "Filter by normalized site key (for example example.com).",
        };

        // Nullable, so leaving --limit out passes null and leaves the page size to the API instead
        // of sending 0.
        var limitOption = new Option<int?>("--limit")
        {
            Description = "Page size (API default 50).",
        };

        // Passed through as opaque text. Nothing here parses it, so a nextCursor from an earlier
        // page can be given back verbatim.
        var cursorOption = new Option<string?>("--cursor")
        {
            Description = "Continuation token from a previous nextCursor.",
        };

        var list = new Command("list", "List recent runs.");
        list.Options.Add(siteOption);
        list.Options.Add(limitOption);
        list.Options.Add(cursorOption);
        // Values are read from parseResult inside the lambda, at the time RunAsync invokes it, not
        // when the command tree is built.
        list.SetAction((parseResult, cancellationToken) =>
            CloudCliActions.RunAsync(host, globals, parseResult,
                (client, json, ct) => CloudCliActions.ListRunsAsync(
                    client,
                    parseResult.GetValue(siteOption),
                    parseResult.GetValue(limitOption),
                    parseResult.GetValue(cursorOption),
                    json,
                    host.Out,
                    ct),
                cancellationToken));

        var runIdArgument = new Argument<string>("runId")
        {
            Description = "Run / job id.",
        };

        // A plain bool option, so it is false unless --include-pages is present.
        var includePagesOption = new Option<bool>("--include-pages")
        {
            Description = "Include stored page payloads (large).",
        };

        var get = new Command("get", "Get one run (pages omitted unless --include-pages).");
        get.Arguments.Add(runIdArgument);
        get.Options.Add(includePagesOption);
        get.SetAction((parseResult, cancellationToken) =>
            CloudCliActions.RunAsync(host, globals, parseResult,
                (client, json, ct) => CloudCliActions.GetRunAsync(
                    client,
                    parseResult.GetValue(runIdArgument),
                    parseResult.GetValue(includePagesOption),
                    json,
                    host.Out,
                    ct),
                cancellationToken));

        // A separate Option from the list --limit. The 1–20 range in its help is not enforced in
        // this code: any int, or null when absent, goes to GetRunSummaryAsync.
        var summaryLimitOption = new Option<int?>("--limit")
        {
            Description = "Max regressions and improvements per side (1–20, API default 5).",
        };

        var summaryRunId = new Argument<string>("runId")
        {
            Description = "Run / job id.",
        };

        var summary = new Command("summary", "Rule-based executive summary for a completed run.");
        summary.Arguments.Add(summaryRunId);
        summary.Options.Add(summaryLimitOption);
        summary.SetAction((parseResult, cancellationToken) =>
            CloudCliActions.RunAsync(host, globals, parseResult,
                (client, json, ct) => CloudCliActions.GetRunSummaryAsync(
                    client,
                    parseResult.GetValue(summaryRunId),
                    parseResult.GetValue(summaryLimitOption),
                    json,
                    host.Out,
                    ct),
                cancellationToken));

        runs.Subcommands.Add(list);
        runs.Subcommands.Add(get);
        runs.Subcommands.Add(summary);
        return runs;
    }

    private static Command CreateDiffCommand(CliAppHost host, CloudCliGlobals globals)
    {
        var diff = new Command("diff", "Read the deploy diff for a run.");
        var runIdArgument = new Argument<string>("runId")
        {
            Description = "Run / job id.",
        };

        // Only the run id is forwarded. How a missing baseline (the 404 named in the help) reaches
        // the user is decided by GetDiffAsync and RunAsync.
        var get = new Command("get", "Get the deploy diff (404 when no baseline exists).");
        get.Arguments.Add(runIdArgument);
        get.SetAction((parseResult, cancellationToken) =>
            CloudCliActions.RunAsync(host, globals, parseResult,
                (client, json, ct) => CloudCliActions.GetDiffAsync(
                    client,
                    parseResult.GetValue(runIdArgument),
                    json,
                    host.Out,
                    ct),
                cancellationToken));

        diff.Subcommands.Add(get);
        return diff;
    }

    private static Command CreateFindingsCommand(CliAppHost host, CloudCliGlobals globals)
    {
        var findings = new Command("findings", "List flattened findings for a run.");
        var runIdArgument = new Argument<string>("runId")
        {
            Description = "Run / job id.",
        };

        var severityOption = new Option<string?>("--severity")
        {
            Description = "Filter: Error, Warning, or Info.",
        };

        var checkOption = new Option<string?>("--check")
        {
            Description = "Exact check name (case-insensitive).",
        };

        var urlPrefixOption = new Option<string?>("--url-prefix")
        {
            Description = "URL prefix filter.",
        };

        var limitOption = new Option<int?>("--limit")
        {
            Description = "Page size (API default 50).",
        };

        // Described as a numeric offset, yet it is taken and forwarded as a string without being
        // parsed here.
        var cursorOption = new Option<string?>("--cursor")
        {
            Description = "Numeric offset cursor from a previous page.",
        };

        var list = new Command("list", "List findings for a run.");
        list.Arguments.Add(runIdArgument);
        list.Options.Add(severityOption);
        list.Options.Add(checkOption);
        list.Options.Add(urlPrefixOption);
        list.Options.Add(limitOption);
        list.Options.Add(cursorOption);
        list.SetAction((parseResult, cancellationToken) =>
            CloudCliActions.RunAsync(host, globals, parseResult,
                (client, json, ct) =>
                {
                    // Severity is parsed case-insensitively before any API call, and absent or
                    // blank text leaves severity null, meaning no filter. For example, "--severity
                    // warning" becomes Warning, while "--severity fatal" fails TryParse and the
                    // lambda returns 1 without calling ListFindingsAsync.
                    var severityText = parseResult.GetValue(severityOption);
                    FindingSeverity? severity = null;
                    if (!string.IsNullOrWhiteSpace(severityText))
                    {
                        if (!Enum.TryParse<FindingSeverity>(severityText, ignoreCase: true, out var parsed))
                        {
                            host.Error.WriteLine("Error: --severity must be Error, Warning, or Info.");
                            // Task.FromResult keeps the lambda's Task<int> shape on this
                            // synchronous error path.
                            return Task.FromResult(1);
                        }

                        severity = parsed;
                    }

                    // Check name, URL prefix, limit and cursor are passed through as given; only
                    // severity is converted.
                    return CloudCliActions.ListFindingsAsync(
                        client,
                        parseResult.GetValue(runIdArgument),
                        severity,
                        parseResult.GetValue(checkOption),
                        parseResult.GetValue(urlPrefixOption),
                        parseResult.GetValue(limitOption),
                        parseResult.GetValue(cursorOption),
                        json,
                        host.Out,
                        ct);
                },
                cancellationToken));

        findings.Subcommands.Add(list);
        return findings;
    }

    private static Command CreateScanCommand(CliAppHost host, CloudCliGlobals globals)
    {
        var scan = new Command("scan", "Start, poll, or cancel Agent API crawls.");

        // Required makes the parser reject "scan start" without --sitemap before the action runs,
        // which is why the value is dereferenced with ! further down.
        var sitemapOption = new Option<string>("--sitemap")
        {
            Description = "Absolute sitemap URL to crawl.",
            Required = true,
        };

        var maxPagesOption = new Option<int?>("--max-pages")
        {
            Description = "Cap pages fetched.",
        };

        // Taken as text and parsed inside the action, where an unknown value produces the message
        // written to host.Error.
        var executionModeOption = new Option<string?>("--execution-mode")
        {
            Description = "Cloud (default) or Agent for a customer-hosted crawler.",
        };

        var agentPoolIdOption = new Option<string?>("--agent-pool-id")
        {
            Description = "Required when --execution-mode Agent.",
        };

        var start = new Command("start", "Start a durable scan.");
        start.Options.Add(sitemapOption);
        start.Options.Add(maxPagesOption);
        start.Options.Add(executionModeOption);
        start.Options.Add(agentPoolIdOption);
        start.SetAction((parseResult, cancellationToken) =>
            CloudCliActions.RunAsync(host, globals, parseResult,
                (client, json, ct) =>
                {
                    var modeText = parseResult.GetValue(executionModeOption);
                    // mode starts as Cloud. When --execution-mode is absent or blank the &&
                    // short-circuits and Cloud stays. Otherwise TryParse overwrites mode: "agent"
                    // gives Agent, and "local" fails and returns 1.
                    var mode = CrawlExecutionMode.Cloud;
                    if (!string.IsNullOrWhiteSpace(modeText)
                        && !Enum.TryParse(modeText, ignoreCase: true, out mode))
                    {
                        host.Error.WriteLine("Error: --execution-mode must be Cloud or Agent.");
                        return Task.FromResult(1);
                    }

                    var pool = parseResult.GetValue(agentPoolIdOption);
                    // The pool id is checked only in Agent mode. In Cloud mode any --agent-pool-id
                    // given is still copied into the request unchanged.
                    if (mode == CrawlExecutionMode.Agent && string.IsNullOrWhiteSpace(pool))
                    {
                        host.Error.WriteLine("Error: --agent-pool-id is required when --execution-mode Agent.");
                        return Task.FromResult(1);
                    }

                    // SitemapUrl is trimmed of surrounding whitespace, and MaxPages stays null
                    // when --max-pages is absent.
                    var request = new AgentScanStartRequestDto
                    {
                        SitemapUrl = parseResult.GetValue(sitemapOption)!.Trim(),
                        MaxPages = parseResult.GetValue(maxPagesOption),
                        ExecutionMode = mode,
                        AgentPoolId = pool,
                    };

                    return CloudCliActions.StartScanAsync(client, request, json, host.Out, ct);
                },
                cancellationToken));

        var scanIdArgument = new Argument<string>("scanId")
        {
            Description = "Scan / job id.",
        };

        var get = new Command("get", "Get current scan status (no pages).");
        get.Arguments.Add(scanIdArgument);
        get.SetAction((parseResult, cancellationToken) =>
            CloudCliActions.RunAsync(host, globals, parseResult,
                (client, json, ct) => CloudCliActions.GetScanAsync(
                    client,
                    parseResult.GetValue(scanIdArgument),
                    json,
                    host.Out,
                    ct),
                cancellationToken));

        // Defaults to 2 seconds when --interval is not given; the value is forwarded without a
        // range check.
        var intervalOption = new Option<int>("--interval")
        {
            Description = "Poll interval in seconds.",
            DefaultValueFactory = _ => 2,
        };

        // Defaults to 0, which the help describes as no deadline. Like the interval, it is not
        // range-checked here.
        var timeoutOption = new Option<int>("--timeout")
        {
            Description = "Give up after this many seconds (0 waits until the scan finishes).",
            DefaultValueFactory = _ => 0,
        };

        var waitScanId = new Argument<string>("scanId")
        {
            Description = "Scan / job id.",
        };

        var wait = new Command("wait", "Poll until the scan completes or fails.");
        wait.Arguments.Add(waitScanId);
        wait.Options.Add(intervalOption);
        wait.Options.Add(timeoutOption);
        // WaitForScanAsync receives both writers plus host.DelayAsync and host.UtcNow, so its
        // sleeps and elapsed-time checks go through whatever the host supplies rather than the
        // system clock.
        wait.SetAction((parseResult, cancellationToken) =>
            CloudCliActions.RunAsync(host, globals, parseResult,
                (client, json, ct) => CloudCliActions.WaitForScanAsync(
                    client,
                    parseResult.GetValue(waitScanId),
                    parseResult.GetValue(intervalOption),
                    parseResult.GetValue(timeoutOption),
                    json,
                    host.Out,
                    host.Error,
                    host.DelayAsync,
                    host.UtcNow,
                    ct),
                cancellationToken));

        var cancelScanId = new Argument<string>("scanId")
        {
            Description = "Scan / job id.",
        };

        var cancel = new Command("cancel", "Cancel a pending or running scan.");
        cancel.Arguments.Add(cancelScanId);
        cancel.SetAction((parseResult, cancellationToken) =>
            CloudCliActions.RunAsync(host, globals, parseResult,
                (client, json, ct) => CloudCliActions.CancelScanAsync(
                    client,
                    parseResult.GetValue(cancelScanId),
                    json,
                    host.Out,
                    ct),
                cancellationToken));

        // Subcommands are added in this order, which is the order help lists them.
        scan.Subcommands.Add(start);
        scan.Subcommands.Add(get);
        scan.Subcommands.Add(wait);
        scan.Subcommands.Add(cancel);

        return scan;
    }
}
