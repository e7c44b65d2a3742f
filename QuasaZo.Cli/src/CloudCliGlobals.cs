/*
 * Holds the three options shared by all cloud commands and turns a parse result into client
 * settings. ResolveClientOptions starts from the host's seed, or from the environment when the
 * host has none. It copies that into a new QuasaZoClientOptions so the seed itself is never
 * changed. Non-blank --base-url and --api-key values then replace the copied ones after trimming.
 */
using System.CommandLine;
using QuasaZo.ApiClient;

namespace QuasaZo.Cli;

internal sealed class CloudCliGlobals
{
    public CloudCliGlobals()
    {
        // Recursive makes each option valid on every subcommand below the command it is added to.
        Json = new Option<bool>("--json")
        {
            Description = "Cloud commands: write JSON instead of tables (for scripts). Not supported with local --sitemap crawls.",
            Recursive = true,
        };

        BaseUrl = new Option<string?>("--base-url")
        {
            Description = "Agent API base URL including /api (overrides QUASAZO_API_BASE_URL; default https://service-host.example/api).",
            Recursive = true,
        };

        ApiKey = new Option<string?>("--api-key")
        {
            Description = "Paid Agent API key (overrides QUASAZO_API_KEY).",
            Recursive = true,
        };
    }

    public Option<bool> Json { get; }
    public Option<string?> BaseUrl { get; }
    public Option<string?> ApiKey { get; }

    public void AddTo(Command command)
    {
        command.Options.Add(Json);
        command.Options.Add(BaseUrl);
        command.Options.Add(ApiKey);
    }

    public QuasaZoClientOptions ResolveClientOptions(ParseResult parseResult, CliAppHost host)
    {
        // AuthMode has no command-line override; it always comes from the seed.
        var seed = host.ClientOptionsSeed ?? QuasaZoClientOptions.FromEnvironment();
        var options = new QuasaZoClientOptions
        {
            BaseUrl = seed.BaseUrl,
            ApiKey = seed.ApiKey,
            AuthMode = seed.AuthMode,
        };

        var baseUrlOverride = parseResult.GetValue(BaseUrl);
        // Blank overrides are ignored, so --api-key " " keeps the seeded key.
        if (!string.IsNullOrWhiteSpace(baseUrlOverride))
        {
            options.BaseUrl = baseUrlOverride.Trim();
        }

        var apiKeyOverride = parseResult.GetValue(ApiKey);
        if (!string.IsNullOrWhiteSpace(apiKeyOverride))
        {
            options.ApiKey = apiKeyOverride.Trim();
        }

        return options;
    }
}
