/*
 * Reads robots directives from robots and googlebot meta tags and from X-Robots-Tag response
 * header values, and merges them into one ParseResult. Each source sets its own noindex and
 * nofollow flags through Apply. A combined flag is true when either source sets it, while
 * NoIndexFromMeta and NoIndexFromHeader keep track of where noindex came from. MetaContent and
 * HeaderValue hold only the first non-blank raw value from each source.
 */
using QuasaZo.Models;

namespace QuasaZo.Checking;

internal static class RobotsDirectives
{
    public static ParseResult Parse(PageContext context)
    {
        var noIndexFromMeta = false;
        var noFollowFromMeta = false;
        string? metaContent = null;

        foreach (var meta in context.Document.QuerySelectorAll("meta[name]"))
        {
            var name = meta.GetAttribute("name");
            if (name is null || !IsRobotsMetaName(name))
            {
                continue;
            }

            var content = meta.GetAttribute("content");
            if (string.IsNullOrWhiteSpace(content))
            {
                continue;
            }

            // Later tags still set flags, but only the first tag's content is returned.
            metaContent ??= content;
            Apply(content, ref noIndexFromMeta, ref noFollowFromMeta);
        }

        var noIndexFromHeader = false;
        var noFollowFromHeader = false;
        string? headerValue = null;

        if (context.ResponseHeaders.TryGetValues("X-Robots-Tag", out var values))
        {
            foreach (var value in values)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                headerValue ??= value;
                Apply(value, ref noIndexFromHeader, ref noFollowFromHeader);
            }
        }

        return new ParseResult(
            NoIndex: noIndexFromMeta || noIndexFromHeader,
            NoFollow: noFollowFromMeta || noFollowFromHeader,
            NoIndexFromMeta: noIndexFromMeta,
            NoIndexFromHeader: noIndexFromHeader,
            MetaContent: metaContent,
            HeaderValue: headerValue);
    }

    public static bool HasNoIndexFinding(PageResult page) =>
        page.Findings.Exists(f => f.CheckName == "NoIndex");

    private static bool IsRobotsMetaName(string name) =>
        name.Equals("robots", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("googlebot", StringComparison.OrdinalIgnoreCase);

    private static void Apply(string raw, ref bool noIndex, ref bool noFollow)
    {
        // Tokens are split on commas, and anything up to the last colon is dropped, so "googlebot:
        // noindex, nofollow" yields noindex and nofollow. Unknown tokens change nothing, and flags
        // are only ever set, never cleared.
        foreach (var token in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var value = token;
            var colon = value.LastIndexOf(':');
            if (colon >= 0)
            {
                value = value[(colon + 1)..].Trim();
            }

            if (value.Equals("noindex", StringComparison.OrdinalIgnoreCase))
            {
                noIndex = true;
            }
            else if (value.Equals("nofollow", StringComparison.OrdinalIgnoreCase))
            {
                noFollow = true;
            }
            else if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                // "none" expands to noindex, nofollow
                noIndex = true;
                noFollow = true;
            }
        }
    }

    public sealed record ParseResult(
        bool NoIndex,
        bool NoFollow,
        bool NoIndexFromMeta,
        bool NoIndexFromHeader,
        string? MetaContent,
        string? HeaderValue);
}
