/*
 * Reports a warning for each img element that is not marked decorative and either has no alt
 * attribute or has an alt that is empty or only whitespace. The work is synchronous, and the list
 * is returned as an already-completed task.
 */
using AngleSharp.Dom;
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

public sealed class ImageAltCheck : ICheck
{
    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        List<Finding> findings = [];
        IHtmlCollection<IElement> images = context.Document.QuerySelectorAll("img");

        foreach (IElement image in images)
        {
            if (IsDecorative(image))
            {
                continue;
            }

            // A missing attribute and an empty one get different messages; alt="" is also flagged
            // unless role or aria-hidden marks the image as decorative.
            if (!image.HasAttribute("alt"))
            {
                findings.Add(new Finding(
                    Severity.Warning,
                    "Missing Alt Text",
                    "Image is missing an alt attribute",
                    DescribeImage(image)));
            }
            else if (string.IsNullOrWhiteSpace(image.GetAttribute("alt")))
            {
                findings.Add(new Finding(
                    Severity.Warning,
                    "Missing Alt Text",
                    "Image has empty alt text",
                    DescribeImage(image)));
            }
        }

        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }

    private static bool IsDecorative(IElement image)
    {
        string? role = image.GetAttribute("role");
        // The whole value must equal "presentation", ignoring case, so role="Presentation" matches
        // but a list such as "presentation img" does not.
        if (role is not null && role.Equals("presentation", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string? ariaHidden = image.GetAttribute("aria-hidden");
        return ariaHidden is not null && ariaHidden.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    private static string DescribeImage(IElement image)
    {
        string? src = image.GetAttribute("src")?.Trim();
        return string.IsNullOrWhiteSpace(src) ? "(no src)" : src;
    }
}
