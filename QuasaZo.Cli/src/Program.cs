using System.CommandLine;

namespace QuasaZo.Cli;

internal static class Program
{
    public static Task<int> Main(string[] args)
        => BuildRootCommand(CliAppHost.CreateDefault()).Parse(args).InvokeAsync();

    /// <summary>
    /// Builds the whole command tree against one host, so tests can run any command in process with
    /// their own writers, clock and service address.
    /// </summary>
    internal static RootCommand BuildRootCommand(CliAppHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var sitemapOption = new Option<string?>("--sitemap")
        {
            Description = "Sitemap URL to crawl locally; writes an HTML report and compares with the previous run.",
        };

        // Escape hatches: hidden from help, null unless given, so appsettings.json defaults apply.
        var outputOption = new Option<string?>("--output")
        {
            Description = "Report path (default seo-report.html).",
            Hidden = true,
        };

        var maxPagesOption = new Option<int?>("--max-pages")
        {
            Description = "Cap pages fetched (0 = uncapped).",
            Hidden = true,
        };

        var quietOption = new Option<bool>("--quiet")
        {
            Description = "Print only the summary and the report path.",
        };

        var root = new RootCommand("QuasaZo SEO crawler: local crawls with an HTML report, and the QuasaZo Agent API.");
        root.Options.Add(sitemapOption);
        root.Options.Add(outputOption);
        root.Options.Add(maxPagesOption);
        root.Options.Add(quietOption);

        var globals = CloudCliCommands.AddTo(root, host);
        root.Subcommands.Add(CliUpdateCommand.Create(host));

        root.SetAction((parseResult, cancellationToken) =>
        {
            // --json is recursive for the cloud commands, so the parser accepts it here too.
            if (parseResult.GetValue(globals.Json))
            {
                host.Error.WriteLine("Error: --json is not supported with local --sitemap crawls.");
                return Task.FromResult(1);
            }

            return LocalCrawlCommand.RunAsync(
                parseResult.GetValue(sitemapOption),
                parseResult.GetValue(outputOption),
                parseResult.GetValue(maxPagesOption),
                parseResult.GetValue(quietOption),
                host.Out,
                host.Error);
        });

        return root;
    }
}
