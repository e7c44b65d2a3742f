using QuasaZo.ApiClient;
using QuasaZo.Cli;

namespace QuasaZo.Tests.Cli;

/// <summary>
/// Runs the CLI in process through Program's root command, with writers the test can read. Also
/// used by the end-to-end test: <c>CliRun.RunAsync(stubOrigin, "scan", "start", ...)</c>.
/// </summary>
internal static class CliRun
{
    public const string ApiKey = "pk_test_local";

    /// <summary>A host with fresh writers; the cloud commands go to <c>{apiOrigin}/api</c> with a test key.</summary>
    public static CliAppHost NewHost(
        string? apiOrigin = null,
        Func<DateTimeOffset>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        string version = "1.0.0",
        string processPath = "") => new()
    {
        Out = new StringWriter(),
        Error = new StringWriter(),
        ClientOptionsSeed = new QuasaZoClientOptions { BaseUrl = (apiOrigin ?? "http://127.0.0.1:9") + "/api", ApiKey = ApiKey },
        UtcNow = utcNow ?? (() => DateTimeOffset.UtcNow),
        DelayAsync = delayAsync ?? Task.Delay,
        GetCurrentVersion = () => version,
        GetCurrentProcessPath = () => processPath,
    };

    public static Task<(int Exit, string Out, string Error)> RunAsync(string? apiOrigin, params string[] args)
        => RunAsync(NewHost(apiOrigin), args);

    public static async Task<(int Exit, string Out, string Error)> RunAsync(CliAppHost host, params string[] args)
    {
        var exit = await QuasaZo.Cli.Program.BuildRootCommand(host).Parse(args).InvokeAsync();
        return (exit, host.Out.ToString()!, host.Error.ToString()!);
    }
}
