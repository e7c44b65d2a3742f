/*
 * Flags a page whose visible word count falls below the shared minimum, returning at most one
 * warning finding.
 */
using AngleSharp.Dom;
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

public sealed class LowWordCountCheck : ICheck
{
    private const int MinContentWords = VisibleContentMetrics.MinimumWordCount;

    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        List<Finding> findings = [];
        int wordCount = VisibleContentMetrics.CountVisibleWords(context.Document);

        // With the minimum of 50, a page of 49 visible words is flagged and one of exactly 50 is
        // not.
        if (wordCount < MinContentWords)
        {
            // The message uses singular "word" only for a count of exactly 1, so 0 reads "0
            // words".
            findings.Add(new Finding(
                Severity.Warning,
                VisibleContentMetrics.LowWordCountCheckName,
                $"Page has {wordCount} word{(wordCount == 1 ? "" : "s")} of visible content (minimum {MinContentWords})"));
        }

        // No asynchronous work happens, so an already-completed task is returned; an empty list
        // means the page passed.
        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }
}
