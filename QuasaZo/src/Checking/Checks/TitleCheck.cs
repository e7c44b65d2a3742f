/*
 * Reports a missing or empty title as an error, and warns when the trimmed title is shorter than
 * 10 or longer than 60 characters.
 */
using AngleSharp.Dom;
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

/// <summary>
/// Title: ensures the &lt;title&gt; tag exists and its length (10–60 characters) is sensible for
/// search results.
/// </summary>
public sealed class TitleCheck : ICheck
{
    /// <summary>
    /// Both bounds are inclusive, so titles of exactly 10 or 60 characters pass.
    /// </summary>
    private const int MinLength = 10;
    private const int MaxLength = 60;

    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        var findings = new List<Finding>();
        // Only the first title element in document order is examined.
        var title = context.Document.QuerySelector("title");

        if (title is null)
        {
            findings.Add(new Finding(Severity.Error, "Title", "Missing <title> tag"));
            return Task.FromResult<IReadOnlyList<Finding>>(findings);
        }

        // Trimming makes a whitespace-only title count as empty and keeps padding out of the
        // length.
        var text = title.TextContent.Trim();
        if (text.Length == 0)
        {
            findings.Add(new Finding(Severity.Error, "Title", "Title tag is empty"));
            return Task.FromResult<IReadOnlyList<Finding>>(findings);
        }

        if (text.Length < MinLength)
        {
            findings.Add(new Finding(
                Severity.Warning,
                "Title",
                $"Title is too short ({text.Length} chars; minimum {MinLength})",
                text));
        }

        // Since MinLength is below MaxLength, at most one length warning is added, e.g. a
        // 72-character title gets only this one.
        if (text.Length > MaxLength)
        {
            findings.Add(new Finding(
                Severity.Warning,
                "Title",
                $"Title is too long ({text.Length} chars; maximum {MaxLength})",
                text));
        }

        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }
}
