/*
 * Builds the two result panels of an HTML report into a shared StringBuilder: a per-page view,
 * shown by default, and a per-check view that starts with the hidden class. Both read the same
 * PageResult findings and count them by severity to choose a has-error, has-warning or has-info
 * class and the matching badges. Every URL, check name, message and detail is HTML-encoded before
 * it is appended. Each method opens and closes its own panel div.
 */
using System.Net;
using System.Text;
using QuasaZo.Models;

namespace QuasaZo.Reporting;

internal static class HtmlReportPageViews
{
    internal static void AppendByPage(StringBuilder sb, IReadOnlyList<PageResult> canonicalResults)
    {
        sb.Append("<div id=\"view-by-page\" class=\"view-panel\" role=\"region\" aria-label=\"Results by page\">");
        // Pages with any error come first, then pages with any warning, then pages with more
        // findings before fewer, with the case-insensitive absolute URL as the last tie-break.
        // Sorting a bool in descending order puts true ahead of false.
        var sortedResults = canonicalResults
            .OrderByDescending(r => r.Findings.Any(f => f.Severity == Severity.Error))
            .ThenByDescending(r => r.Findings.Any(f => f.Severity == Severity.Warning))
            .ThenByDescending(r => r.Findings.Count)
            .ThenBy(r => r.Url.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The sorted list is split so that all pages with findings come before the clean ones.
        // Clean pages all have zero findings, so among them only the URL order applies.
        var pages = sortedResults.Where(r => r.Findings.Count > 0).ToList();
        var cleanPages = sortedResults.Where(r => r.Findings.Count == 0).ToList();
        // A section title is written only when its list is non-empty, so a crawl with no findings
        // shows just the Clean pages heading.
        if (pages.Count > 0)
        {
            sb.Append($"<div class=\"section-title\">Pages with findings ({pages.Count})</div>");
            foreach (var p in pages)
                AppendPageDetails(sb, p);
        }

        if (cleanPages.Count > 0)
        {
            sb.Append($"<div class=\"section-title\">Clean pages ({cleanPages.Count})</div>");
            foreach (var p in cleanPages)
                AppendPageDetails(sb, p);
        }

        sb.Append("</div>");
    }

    /// <summary>Findings flattened with parent URL, grouped by <see cref="Finding.CheckName"/>.</summary>
    internal static void AppendByFinding(StringBuilder sb, IReadOnlyList<PageResult> results)
    {
        // Each finding is paired with its page's URL so the grouped table can show where it came
        // from. Pages without findings add nothing here.
        var flat = results.SelectMany(p => p.Findings.Select(f => (p.Url, f))).ToList();
        sb.Append("<div id=\"view-by-finding\" class=\"view-panel hidden\" role=\"region\" aria-label=\"Results grouped by finding type\">");
        // With no findings, the panel still gets its wrapper div and a message, and the method
        // returns before any grouping.
        if (flat.Count == 0)
        {
            sb.Append("<p class=\"meta\">No findings in this crawl — there is nothing to group by check. Use <strong>Page</strong> to see clean URLs.</p>");
            sb.Append("</div>");
            return;
        }

        // Grouping and ordering both ignore case, so check names such as Title and TITLE land in
        // one group. Groups are listed alphabetically.
        var byCheck = flat
            .GroupBy(x => x.f.CheckName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        sb.Append($"<div class=\"section-title\">Findings by check ({byCheck.Count})</div>");
        foreach (var grp in byCheck)
        {
            // Rows sort by the Severity enum's underlying order, then by URL ignoring case.
            var items = grp.OrderBy(x => x.f.Severity).ThenBy(x => x.Url.AbsoluteUri, StringComparer.OrdinalIgnoreCase).ToList();
            var errN = items.Count(x => x.f.Severity == Severity.Error);
            var warnN = items.Count(x => x.f.Severity == Severity.Warning);
            var infoN = items.Count(x => x.f.Severity == Severity.Info);
            // Every group holds at least one finding, so there is no clean fallback. A group with
            // neither errors nor warnings gets has-info.
            var groupClass = errN > 0 ? "has-error" : warnN > 0 ? "has-warning" : "has-info";
            sb.Append($"<details class=\"{groupClass}\">");
            sb.Append("<summary>");
            sb.Append("<span class=\"arrow\"></span>");
            sb.Append($"<span class=\"page-url\">{WebUtility.HtmlEncode(grp.Key)}</span>");
            sb.Append("<span class=\"badges\">");
            // Error and warning badges add an s unless the count is 1, for example 1 error or 3
            // errors. The info badge is never pluralized.
            if (errN > 0)
                sb.Append($"<span class=\"badge badge-error\">{errN} error{(errN == 1 ? "" : "s")}</span>");
            if (warnN > 0)
                sb.Append($"<span class=\"badge badge-warning\">{warnN} warning{(warnN == 1 ? "" : "s")}</span>");
            if (infoN > 0)
                sb.Append($"<span class=\"badge badge-info\">{infoN} info</span>");
            sb.Append("</span></summary>");
            sb.Append("<table>\n");
            sb.Append("<thead><tr><th>Severity</th><th>Message</th><th>Page</th><th>Detail</th></tr></thead>\n");
            sb.Append("<tbody>");
            foreach (var item in items)
            {
                // Any severity other than Error or Warning is styled as info.
                var sevClass = item.f.Severity switch {
                    Severity.Error => "sev-error",
                    Severity.Warning => "sev-warning",
                    _ => "sev-info"
                };
                sb.Append("<tr>");
                sb.Append($"<td><span class=\"sev {sevClass}\">{item.f.Severity}</span></td>");
                sb.Append($"<td>{WebUtility.HtmlEncode(item.f.Message)}</td>");
                sb.Append($"<td class=\"page-url\">{WebUtility.HtmlEncode(item.Url.AbsoluteUri)}</td>");
                // A null Detail renders as an empty cell, so every row keeps four cells.
                sb.Append($"<td>{WebUtility.HtmlEncode(item.f.Detail ?? string.Empty)}</td>");
                sb.Append("</tr>");
            }

            sb.Append("</tbody></table></details>");
        }

        sb.Append("</div>");
    }

    private static void AppendPageDetails(StringBuilder sb, PageResult page)
    {
        var errors = page.Findings.Count(f => f.Severity == Severity.Error);
        var warnings = page.Findings.Count(f => f.Severity == Severity.Warning);
        var infos = page.Findings.Count(f => f.Severity == Severity.Info);

        // The chain ends in clean only when no error, warning or info findings are counted.
        var groupClass = errors > 0 ? "has-error" : warnings > 0 ? "has-warning" : infos > 0 ? "has-info" : "clean";

        sb.Append($"<details class=\"{groupClass}\">");

        // Summary line (always visible, acts as the collapse toggle).
        sb.Append("<summary>");
        sb.Append("<span class=\"arrow\"></span>");
        sb.Append($"<span class=\"page-url\">{WebUtility.HtmlEncode(page.Url.AbsoluteUri)}</span>");
        sb.Append("<span class=\"badges\">");
        // A page with no findings gets a single clean badge in place of the severity badges.
        if (page.Findings.Count == 0)
            sb.Append("<span class=\"badge badge-clean\">clean</span>");
        else
        {
            if (errors > 0)
                sb.Append($"<span class=\"badge badge-error\">{errors} error{(errors == 1 ? "" : "s")}</span>");
            if (warnings > 0)
                sb.Append($"<span class=\"badge badge-warning\">{warnings} warning{(warnings == 1 ? "" : "s")}</span>");
            if (infos > 0)
                sb.Append($"<span class=\"badge badge-info\">{infos} info</span>");
        }

        sb.Append("</span>");
        sb.Append("</summary>");

        // Clean pages emit no table, so their details element holds only the summary.
        if (page.Findings.Count > 0)
        {
            sb.Append("<table>\n");
            sb.Append("<thead><tr><th>Severity</th><th>Check</th><th>Message</th><th>Detail</th></tr></thead>\n");
            sb.Append("<tbody>");
            // Findings sort by the Severity enum's underlying order. This table has a Check column
            // instead of Page because the URL is already in the summary.
            foreach (var f in page.Findings.OrderBy(f => f.Severity))
            {
                var sevClass = f.Severity switch
                {
                    Severity.Error => "sev-error",
                    Severity.Warning => "sev-warning",
                    _ => "sev-info"
                };
                sb.Append("<tr>");
                sb.Append($"<td><span class=\"sev {sevClass}\">{f.Severity}</span></td>");
                sb.Append($"<td>{WebUtility.HtmlEncode(f.CheckName)}</td>");
                sb.Append($"<td>{WebUtility.HtmlEncode(f.Message)}</td>");
                sb.Append($"<td>{WebUtility.HtmlEncode(f.Detail ?? string.Empty)}</td>");
                sb.Append("</tr>");
            }

            sb.Append("</tbody></table>");
        }

        sb.Append("</details>");
    }
}
