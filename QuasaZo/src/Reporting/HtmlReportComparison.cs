/*
 * Writes the comparison section of the HTML report into the caller's StringBuilder. When a diff
 * and the previous crawl time are both given, it writes per-metric deltas and two tables, one of
 * new findings and one of resolved findings. Otherwise it writes a short note naming the snapshot
 * file that the next run can compare against. Labels, titles, finding fields and the hint are
 * HTML-encoded before output.
 */
using System.Net;
using System.Text;
using QuasaZo.Models;

namespace QuasaZo.Reporting;

internal static class HtmlReportComparison
{
    internal static void Append(
        StringBuilder sb,
        SnapshotDiff? diff,
        DateTimeOffset? previousCrawledAt,
        string? snapshotFileHint)
    {
        // Both values are required, so a diff without a timestamp falls through to the no-snapshot
        // note.
        if (diff is not null && previousCrawledAt is not null)
        {
            sb.Append("<div class=\"comparison\" role=\"region\" aria-label=\"Comparison to previous crawl\">");
            sb.Append("<h2>vs previous crawl</h2>");
            // The timestamp is formatted as given, with no time-zone conversion here.
            sb.Append($"<p class=\"meta\" style=\"margin-top:0\">Compared to <strong>{previousCrawledAt.Value:yyyy-MM-dd HH:mm} UTC</strong>.</p>");
            sb.Append("<ul class=\"delta-grid\">");
            AppendDeltaLine(sb, "Pages", diff.DeltaTotalPages);
            AppendDeltaLine(sb, "Errors", diff.DeltaErrors);
            AppendDeltaLine(sb, "Warnings", diff.DeltaWarnings);
            AppendDeltaLine(sb, "Info", diff.DeltaInfo);
            AppendDeltaLine(sb, "Clean pages", diff.DeltaClean);
            sb.Append("</ul>");

            // Each table writes its heading and count even when it has no rows.
            AppendSerializedFindingTable(sb, "New findings", diff.NewFindings, "badge-new");
            AppendSerializedFindingTable(sb, "Resolved since last run", diff.ResolvedFindings, "badge-fixed");

            sb.Append("</div>");
            return;
        }

        // A null or whitespace hint shows the generic file pattern instead.
        var hint = string.IsNullOrWhiteSpace(snapshotFileHint) ? "*.snapshot.json" : WebUtility.HtmlEncode(snapshotFileHint);
        sb.Append($"<p class=\"meta comparison-note\">No previous snapshot found (<code>{hint}</code> next to this report). This run will write a snapshot file; the next crawl will show whether counts and issue lists improved or regressed.</p>");
    }

    private static void AppendDeltaLine(StringBuilder sb, string label, int delta)
    {
        sb.Append("<li><span class=\"delta-label\">");
        sb.Append(WebUtility.HtmlEncode(label));
        sb.Append(":</span> ");
        // The sign picks the CSS class, and a negative delta is shown as its magnitude, so -3
        // renders as "↓ 3".
        if (delta == 0)
            sb.Append("<span class=\"delta-flat\">unchanged</span>");
        else if (delta > 0)
            sb.Append($"<span class=\"delta-up\">↑ {delta}</span>");
        else
            sb.Append($"<span class=\"delta-down\">↓ {-delta}</span>");
        sb.Append("</li>");
    }

    private static void AppendSerializedFindingTable(
        StringBuilder sb,
        string title,
        IReadOnlyList<SerializedFinding> rows,
        string badgeClass)
    {
        // badgeClass goes into the class attribute without encoding, and the callers here pass
        // fixed class names.
        sb.Append($"<div class=\"section-title\"><span class=\"badge {badgeClass}\">{rows.Count}</span> {WebUtility.HtmlEncode(title)}</div>");
        if (rows.Count == 0)
        {
            sb.Append("<p class=\"meta\">None.</p>");
            return;
        }

        sb.Append("<table>\n<thead><tr><th>Severity</th><th>Check</th><th>Message</th><th>Page</th><th>Detail</th></tr></thead>\n<tbody>");
        // Rows are ordered by the severity text, then by page URL ignoring case.
        foreach (var f in rows.OrderBy(x => x.Severity).ThenBy(x => x.Url, StringComparer.OrdinalIgnoreCase))
        {
            // Any severity other than "Error" or "Warning" gets the info style.
            var sevClass = f.Severity switch
            {
                "Error" => "sev-error",
                "Warning" => "sev-warning",
                _ => "sev-info",
            };
            sb.Append("<tr>");
            sb.Append($"<td><span class=\"sev {sevClass}\">{WebUtility.HtmlEncode(f.Severity)}</span></td>");
            sb.Append($"<td>{WebUtility.HtmlEncode(f.CheckName)}</td>");
            sb.Append($"<td>{WebUtility.HtmlEncode(f.Message)}</td>");
            sb.Append($"<td class=\"page-url\">{WebUtility.HtmlEncode(f.Url)}</td>");
            // A null detail renders as an empty cell.
            sb.Append($"<td>{WebUtility.HtmlEncode(f.Detail ?? string.Empty)}</td>");
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table>");
    }
}
