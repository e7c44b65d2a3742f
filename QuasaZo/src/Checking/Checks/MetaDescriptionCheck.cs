/*
 * Validates the page's meta description: it must exist exactly once, and its trimmed content must
 * be non-empty and between 50 and 160 characters. A missing tag or empty content ends the check
 * early with a single error, so no length warnings follow it.
 */
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

public sealed class MetaDescriptionCheck : ICheck
{
    private const int MinLength = 50;
    private const int MaxLength = 160;

    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        List<Finding> findings = [];
        var metaDescriptions = context.Document.QuerySelectorAll("meta[name='description']");

        if (metaDescriptions.Length == 0)
        {
            findings.Add(new Finding(
                Severity.Error,
                "Meta Description",
                "Missing <meta name=\"description\"> tag"));
            return Task.FromResult<IReadOnlyList<Finding>>(findings);
        }

        // A duplicate is reported, but checking continues on the first tag in document order;
        // later tags are never inspected.
        if (metaDescriptions.Length > 1)
        {
            findings.Add(new Finding(
                Severity.Error,
                "Meta Description",
                $"Page has {metaDescriptions.Length} <meta name=\"description\"> tags; only one is expected"));
        }

        // An absent content attribute becomes an empty string, so it falls into the empty-content
        // error below.
        string description = metaDescriptions[0].GetAttribute("content")?.Trim() ?? string.Empty;

        if (description.Length == 0)
        {
            findings.Add(new Finding(
                Severity.Error,
                "Meta Description",
                "Meta description content is empty"));
            return Task.FromResult<IReadOnlyList<Finding>>(findings);
        }

        // Both bounds pass: a trimmed length of 50 or 160 gives no finding, while 49 gives a
        // too-short warning and 161 a too-long one.
        if (description.Length < MinLength)
        {
            findings.Add(new Finding(
                Severity.Warning,
                "Meta Description",
                $"Meta description is too short ({description.Length} chars; minimum {MinLength})",
                description));
        }

        if (description.Length > MaxLength)
        {
            findings.Add(new Finding(
                Severity.Warning,
                "Meta Description",
                $"Meta description is too long ({description.Length} chars; maximum {MaxLength})",
                description));
        }

        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }
}
