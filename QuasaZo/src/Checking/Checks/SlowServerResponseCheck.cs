/*
 * Emits one warning when the recorded fetch time reaches 2000 ms, and nothing otherwise.
 */
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

public sealed class SlowServerResponseCheck : ICheck
{
    public const int ThresholdMilliseconds = 2000;
    public const string CheckName = "Slow Server Response";

    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        // The comparison is strict, so exactly 2000 ms is reported, while 1999 ms returns an empty
        // array.
        if (context.FetchElapsedMilliseconds < ThresholdMilliseconds)
        {
            return Task.FromResult<IReadOnlyList<Finding>>(Array.Empty<Finding>());
        }

        IReadOnlyList<Finding> findings =
        [
            new Finding(
                Severity.Warning,
                CheckName,
                $"Slow server response for crawlers ({context.FetchElapsedMilliseconds} ms; threshold {ThresholdMilliseconds} ms). AI crawlers may skip or under-sample slow pages.")
        ];

        return Task.FromResult(findings);
    }
}
