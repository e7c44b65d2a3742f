/*
 * Copies crawler page results into transfer objects field by field, with no truncation or limits.
 */
using QuasaZo.Models;
using QuasaZo.Shared;

namespace QuasaZo.Agent;

internal static class AgentPageResultMapper
{
    public static List<CrawlPageResultDto>? ToDtos(IReadOnlyList<PageResult>? results)
    {
        // Null or empty input gives null, not an empty list, unlike the chunked-report compaction.
        if (results is null || results.Count == 0)
            return null;

        return results.Select(r => new CrawlPageResultDto
        {
            Url         = r.Url.AbsoluteUri,
            StatusCode  = r.StatusCode,
            Title       = r.Title,
            Description = r.Description,
            Findings    = r.Findings.Select(f => new CrawlFindingDto
            {
                Severity  = f.Severity,
                CheckName = f.CheckName,
                Message   = f.Message,
                Detail    = f.Detail,
            }).ToList(),
        }).ToList();
    }
}
