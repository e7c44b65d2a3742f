/*
 * Renders one self-contained HTML page for a crawl. It contains a head with inline styles, a
 * heading with the sitemap URL and crawl time, the comparison section, the grade row, summary
 * counts, and two alternative views of the findings, plus a small script that switches between
 * those views. Generate first collapses the page results by canonical URL. That collapsed list
 * feeds the grade section, the clean count and both views, while the total, error, warning and
 * info counts come straight from the summary. Every section is appended to one StringBuilder in
 * display order, so the order of the calls is the order of the page.
 */
using QuasaZo.Models;

namespace QuasaZo.Reporting;

/// <summary>
/// Local HTML report with a site grade and a deploy grade.
/// </summary>
public sealed class HtmlReporter
{
    /// <summary>
    /// Only summary and results are required. The diff goes to both the comparison and grade
    /// sections, while the previous crawl time and snapshot hint go only to the comparison section.
    /// </summary>
    public string Generate(
        CrawlSummary            summary,
        IReadOnlyList<PageResult> results,
        SnapshotDiff?           snapshotDiff        = null,
        DateTimeOffset?         previousCrawledAt   = null,
        string?                 snapshotFileHint    = null)
    {
        // Collapsing happens before anything is rendered, and all later per-page work uses this
        // list rather than the raw results. The summary counts are not recomputed from it, so they
        // can differ from what the views show.
        var pages = HtmlReportCanonicalizer.CollapseByCanonicalUrl(results);
        var sb    = new System.Text.StringBuilder();

        sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"UTF-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        // The sitemap URL is HTML-encoded each time it is written, here in the title and again in
        // the meta line.
        sb.Append($"<title>SEO Report &mdash; {System.Net.WebUtility.HtmlEncode(summary.SitemapUrl)}</title>");
        // The grade--success through grade--placeholder classes match those written by the grade
        // section. The .hidden class is the one the script toggles to switch views. Renaming a
        // class on only one side breaks either the styling or the view switch.
        sb.Append("""
            <style>
            *, *::before, *::after { box-sizing: border-box; }
            body { font-family: system-ui, -apple-system, sans-serif; margin: 0; padding: 1.5rem 2rem; background: #f8f9fa; color: #212529; }
            h1 { margin: 0 0 0.25rem; font-size: 1.5rem; }
            .meta { color: #6c757d; font-size: 0.875rem; margin-bottom: 1.5rem; }
            .grades { display: flex; gap: 1.5rem; flex-wrap: wrap; margin-bottom: 1.25rem; align-items: flex-start; }
            .grade { display: inline-flex; align-items: center; gap: 0.65rem; min-width: 0; }
            .grade-letter { flex: 0 0 auto; font-size: 2.35rem; font-weight: 700; line-height: 1; letter-spacing: -0.03em; }
            .grade-meta { display: flex; flex-direction: column; gap: 0.1rem; min-width: 0; }
            .grade-caption { font-size: 0.65rem; font-weight: 600; letter-spacing: 0.08em; text-transform: uppercase; color: #6c757d; }
            .grade-label { font-size: 0.95rem; font-weight: 600; line-height: 1.25; color: #212529; }
            .grade--success .grade-letter { color: #198754; }
            .grade--good .grade-letter { color: #0f766e; }
            .grade--caution .grade-letter { color: #997404; }
            .grade--warning .grade-letter { color: #fd7e14; }
            .grade--danger .grade-letter { color: #dc3545; }
            .grade--placeholder .grade-letter { color: #6c757d; }
            .summary { display: flex; gap: 1rem; flex-wrap: wrap; margin-bottom: 2rem; }
            .stat { padding: 0.75rem 1.25rem; border-radius: 6px; font-weight: 600; font-size: 1rem; }
            .stat-total  { background: #e9ecef; color: #495057; }
            .stat-error  { background: #f8d7da; color: #842029; }
            .stat-warning{ background: #fff3cd; color: #664d03; }
            .stat-info   { background: #cfe2ff; color: #084298; }
            .stat-clean  { background: #d1e7dd; color: #0a3622; }
            details { background: #fff; border: 1px solid #dee2e6; border-radius: 6px; margin-bottom: 0.5rem; }
            details.has-error  { border-left: 4px solid #dc3545; }
            details.has-warning{ border-left: 4px solid #fd7e14; }
            details.has-info   { border-left: 4px solid #0d6efd; }
            details.clean      { border-left: 4px solid #198754; }
            summary { cursor: pointer; padding: 0.6rem 1rem; display: flex; align-items: center; gap: 0.75rem; flex-wrap: wrap; list-style: none; user-select: none; }
            summary::-webkit-details-marker { display: none; }
            summary .arrow { font-size: 0.75rem; color: #6c757d; }
            details[open] summary .arrow::before { content: "▼"; }
            details:not([open]) summary .arrow::before { content: "▶"; }
            .page-url { font-family: monospace; font-size: 0.85rem; word-break: break-all; flex: 1; }
            .badges { display: flex; gap: 0.4rem; flex-shrink: 0; }
            .badge { padding: 0.2rem 0.55rem; border-radius: 20px; font-size: 0.75rem; font-weight: 600; }
            .badge-error  { background: #dc3545; color: #fff; }
            .badge-warning{ background: #fd7e14; color: #fff; }
            .badge-info   { background: #0d6efd; color: #fff; }
            .badge-clean  { background: #198754; color: #fff; }
            table { width: 100%; border-collapse: collapse; font-size: 0.875rem; }
            thead th { background: #f1f3f5; padding: 0.5rem 0.75rem; text-align: left; border-bottom: 2px solid #dee2e6; white-space: nowrap; }
            tbody td { padding: 0.45rem 0.75rem; border-bottom: 1px solid #f1f3f5; vertical-align: top; word-break: break-word; }
            tbody tr:last-child td { border-bottom: none; }
            .sev { padding: 0.15rem 0.5rem; border-radius: 4px; font-size: 0.75rem; font-weight: 700; white-space: nowrap; }
            .sev-error  { background: #f8d7da; color: #842029; }
            .sev-warning{ background: #fff3cd; color: #664d03; }
            .sev-info   { background: #cfe2ff; color: #084298; }
            .section-title { font-size: 1rem; font-weight: 600; margin: 1.5rem 0 0.5rem; color: #495057; border-bottom: 1px solid #dee2e6; padding-bottom: 0.25rem; }
            .view-toolbar { margin-bottom: 1.25rem; display: flex; align-items: center; gap: 0.5rem; flex-wrap: wrap; }
            .view-label { font-size: 0.875rem; color: #495057; font-weight: 600; }
            .view-btn { padding: 0.4rem 0.85rem; border: 1px solid #dee2e6; background: #fff; border-radius: 6px; cursor: pointer; font-size: 0.875rem; font-family: inherit; }
            .view-btn:hover { background: #f1f3f5; }
            .view-btn.is-active { background: #0d6efd; color: #fff; border-color: #0d6efd; }
            .hidden { display: none !important; }
            td.page-url { font-family: monospace; font-size: 0.8rem; word-break: break-all; }
            .comparison { background: #fff; border: 1px solid #dee2e6; border-radius: 6px; padding: 1rem 1.25rem; margin-bottom: 1.5rem; }
            .comparison-note { margin-bottom: 1.5rem; }
            .comparison h2 { font-size: 1rem; margin: 0 0 0.75rem; font-weight: 600; color: #212529; }
            .delta-grid { display: grid; grid-template-columns: repeat(auto-fill, minmax(220px, 1fr)); gap: 0.5rem 1.25rem; margin: 0 0 1rem; padding: 0; list-style: none; font-size: 0.875rem; }
            .delta-grid li { margin: 0; }
            .delta-label { color: #495057; }
            .delta-up { font-weight: 700; color: #842029; }
            .delta-down { font-weight: 700; color: #0f5132; }
            .delta-flat { color: #6c757d; font-weight: 600; }
            .badge-new { background: #f8d7da; color: #842029; }
            .badge-fixed { background: #d1e7dd; color: #0a3622; }
            </style>
            """);
        sb.Append("</head>\n<body>");

        sb.Append("<h1>SEO Audit Report</h1>");
        // The format string does no time zone conversion, so the "UTC" label is correct only if
        // CrawledAt already holds UTC time.
        sb.Append($"<div class=\"meta\">Sitemap: <code>{System.Net.WebUtility.HtmlEncode(summary.SitemapUrl)}</code> &nbsp;|&nbsp; Crawled: {summary.CrawledAt:yyyy-MM-dd HH:mm} UTC</div>");

        // The comparison is written before the grades, and both receive the same diff. A null diff
        // therefore reaches the grade section, where it becomes a first-baseline placeholder.
        HtmlReportComparison.Append(sb, snapshotDiff, previousCrawledAt, snapshotFileHint);
        HtmlReportGradeSection.Append(sb, summary, pages, snapshotDiff);

        // ── Summary bars ──────────────────────────────────────────────────
        sb.Append("<div class=\"summary\">");
        sb.Append($"<div class=\"stat stat-total\">{summary.TotalPages} pages</div>");
        // The singular form is used only for exactly 1, so 0 reads "0 errors" and 1 reads "1
        // error". The info count has no plural form.
        sb.Append($"<div class=\"stat stat-error\">{summary.ErrorCount} error{(summary.ErrorCount == 1 ? "" : "s")}</div>");
        sb.Append($"<div class=\"stat stat-warning\">{summary.WarningCount} warning{(summary.WarningCount == 1 ? "" : "s")}</div>");
        sb.Append($"<div class=\"stat stat-info\">{summary.InfoCount} info</div>");
        // A clean page is a collapsed page with zero findings. It is counted from pages rather
        // than from the summary, so it agrees with the per-page view.
        var cleanCount = pages.Count(r => r.Findings.Count == 0);
        sb.Append($"<div class=\"stat stat-clean\">{cleanCount} clean</div>");
        sb.Append("</div>");

        // These button ids must match the ones the closing script looks up. The Page button starts
        // marked active with aria-pressed set to true.
        sb.Append("""
            <div class="view-toolbar" role="group" aria-label="Report grouping">
            <span class="view-label">Group by</span>
            <button type="button" class="view-btn is-active" id="btn-view-page" data-view="page" aria-pressed="true">Page</button>
            <button type="button" class="view-btn" id="btn-view-finding" data-view="finding" aria-pressed="false">Finding</button>
            </div>
            """);

        // Both views are rendered up front. The script finds their containers by the ids
        // view-by-page and view-by-finding, so those ids must exist in this output.
        HtmlReportPageViews.AppendByPage(sb, pages);
        HtmlReportPageViews.AppendByFinding(sb, pages);

        // The script is placed after both panels and buttons, so getElementById finds them when it
        // runs. setView flips the hidden class on the two panels and keeps is-active and
        // aria-pressed in step on the two buttons.
        sb.Append("""
            <script>
            (function () {
              var pagePanel = document.getElementById('view-by-page');
              var findingPanel = document.getElementById('view-by-finding');
              var btnPage = document.getElementById('btn-view-page');
              var btnFinding = document.getElementById('btn-view-finding');
              function setView(which) {
                var isPage = which === 'page';
                pagePanel.classList.toggle('hidden', !isPage);
                findingPanel.classList.toggle('hidden', isPage);
                btnPage.classList.toggle('is-active', isPage);
                btnFinding.classList.toggle('is-active', !isPage);
                btnPage.setAttribute('aria-pressed', isPage ? 'true' : 'false');
                btnFinding.setAttribute('aria-pressed', !isPage ? 'true' : 'false');
              }
              btnPage.addEventListener('click', function () { setView('page'); });
              btnFinding.addEventListener('click', function () { setView('finding'); });
            })();
            </script>
            """);

        sb.Append("</body></html>");
        // The whole document is returned as one string, and nothing is written out here.
        return sb.ToString();
    }
}
