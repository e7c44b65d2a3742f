/*
 * Reports a missing, repeated or empty <h1>, then walks all headings in document order and reports
 * at most one skipped heading level per page.
 */
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

public sealed class HeadingCheck : ICheck
{
    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        var findings = new List<Finding>();

        var h1Tags = context.Document.QuerySelectorAll("h1");

        // At most one of the three H1 findings applies; the empty-text test runs only when there
        // is exactly one h1.
        if (h1Tags.Length == 0)
        {
            findings.Add(new Finding(Severity.Error, "Heading H1", "Page has no <h1> tag"));
        }
        else if (h1Tags.Length > 1)
        {
            findings.Add(new Finding(Severity.Warning, "Heading H1", $"Page has {h1Tags.Length} <h1> tags; only one is expected"));
        }
        else if (string.IsNullOrWhiteSpace(h1Tags[0].TextContent))
        {
            findings.Add(new Finding(Severity.Error, "Heading H1", "<h1> tag is empty"));
        }

        CheckHierarchy(context, findings);

        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }

    private static void CheckHierarchy(PageContext context, List<Finding> findings)
    {
        var headings = context.Document.QuerySelectorAll("h1, h2, h3, h4, h5, h6");
        var seenLevels = new HashSet<int>();
        var hierarchyReported = false;

        foreach (var heading in headings)
        {
            // TagName takes a form such as H2, so the text after the first character is the level.
            if (!int.TryParse(heading.TagName.AsSpan(1), out var level))
            {
                continue;
            }

            // A level counts as skipped when the level just above it has not appeared anywhere
            // earlier. For example, h1 then h3 reports the h3, but h1, h2, h3, h2, h4 reports
            // nothing, since h3 was already seen. An h2 before any h1 is also reported.
            if (level > 1 && !seenLevels.Contains(level - 1) && !hierarchyReported)
            {
                findings.Add(new Finding(
                    Severity.Warning,
                    "Heading Hierarchy",
                    $"<h{level}> used without a preceding <h{level - 1}> (heading level skipped)"));
                hierarchyReported = true;
            }

            seenLevels.Add(level);
        }
    }
}
