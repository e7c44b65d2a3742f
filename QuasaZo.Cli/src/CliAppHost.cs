using System.Reflection;
using QuasaZo.ApiClient;

namespace QuasaZo.Cli;

/// <summary>
/// Everything the commands take from the outside world (console, clock, delay, HTTP, install
/// location), gathered in one place so tests can run every command in process without real waits,
/// real consoles or a real install.
/// </summary>
internal sealed class CliAppHost
{
    public required TextWriter Out { get; init; }

    public required TextWriter Error { get; init; }

    /// <summary>When null, CloudCliGlobals reads the environment instead.</summary>
    public QuasaZoClientOptions? ClientOptionsSeed { get; init; }

    public Func<TimeSpan, CancellationToken, Task> DelayAsync { get; init; } = Task.Delay;

    /// <summary>A function rather than a value, because scan wait reads the clock on every poll.</summary>
    public Func<DateTimeOffset> UtcNow { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>Each call returns a new client that the caller disposes.</summary>
    public Func<HttpClient> CreateHttpClient { get; init; } = () => new HttpClient();

    public Func<string> GetCurrentVersion { get; init; } = ReadAssemblyVersion;

    /// <summary>The update command installs into the folder of this path.</summary>
    public Func<string> GetCurrentProcessPath { get; init; } = () => Environment.ProcessPath ?? string.Empty;

    public static CliAppHost CreateDefault() => new() { Out = Console.Out, Error = Console.Error };

    private static string ReadAssemblyVersion()
    {
        var assembly = typeof(CliAppHost).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        // The SDK appends "+<commit>" to the informational version; the release manifest names
        // versions without it, and update compares the two as plain strings.
        var plus = version.IndexOf('+');
        return plus >= 0 ? version[..plus] : version;
    }
}
