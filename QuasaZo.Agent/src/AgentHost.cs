using System.ComponentModel.DataAnnotations;

namespace QuasaZo.Agent;

/// <summary>
/// Builds the agent's generic host, so Program and the tests run the same wiring.
/// </summary>
public static class AgentHost
{
    /// <summary>
    /// Binds <see cref="AgentRunnerOptions"/> from the <c>QuasaZoAgent</c> section (appsettings.json,
    /// <c>QuasaZoAgent__*</c> environment variables, <c>--QuasaZoAgent:*</c> arguments) and checks its
    /// data annotations at start, so a missing ApiBaseUrl stops the host before any request.
    /// </summary>
    public static IHost Build(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddOptions<AgentRunnerOptions>()
            .Bind(builder.Configuration.GetSection(AgentRunnerOptions.SectionName))
            .Validate(
                o => Validator.TryValidateObject(o, new ValidationContext(o), null, validateAllProperties: true),
                $"{AgentRunnerOptions.SectionName}:{nameof(AgentRunnerOptions.ApiBaseUrl)} is required.")
            .ValidateOnStart();
        builder.Services.AddSingleton<AgentApiClient>();
        builder.Services.AddSingleton<AgentCrawlExecutor>();
        builder.Services.AddHostedService<AgentRunner>();
        return builder.Build();
    }
}
