/*
 * Works out the agent version once from the assembly's attributes and builds the User-Agent string
 * from it.
 */
using System.Reflection;

namespace QuasaZo.Agent;

internal static class AgentMetadata
{
    public static string Version { get; } = ResolveVersion();

    public static string UserAgent => $"QuasaZo.Agent/{Version}";

    private static string ResolveVersion()
    {
        var informational = typeof(AgentMetadata).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Build metadata after '+' is dropped, so "1.4.2+abc" becomes "1.4.2".
            var plusIndex = informational.IndexOf('+', StringComparison.Ordinal);
            return plusIndex < 0 ? informational : informational[..plusIndex];
        }

        // Falls back to the first three parts of the assembly version, or "0.0.0" when there is
        // none.
        return typeof(AgentMetadata).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
