/*
 * Builds the projects dashboard from saved projects, the site directory and crawl job summaries.
 * Jobs are grouped by site key, and ProjectsAttention assesses each site's jobs into a reason, a
 * summary and a rank. These become environment rows, which roll up into project rows sorted by
 * ascending attention rank. Every directory site with a non-blank key becomes a monitor row.
 * Without a paid entitlement, only monitors and a recommendation taken from them are returned.
 * With it, projects are built as well, and monitors not in any project are listed as unassigned.
 */
namespace QuasaZo.Shared;

public sealed class ProjectsOverviewDto
{
    /// <summary>
    /// Build overwrites this with its generatedAt argument or its clock value.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.UtcNow;

    public bool HasPaidEntitlement { get; set; }

    public AttentionTargetDto? RecommendedAttention { get; set; }

    public List<ProjectOverviewDto> Projects { get; set; } = [];

    public List<EnvironmentOverviewDto> UnassignedMonitors { get; set; } = [];

    /// <summary>Every unique saved site with latest job attention (Projects page truth).</summary>
    public List<EnvironmentOverviewDto> Monitors { get; set; } = [];
}

public sealed class ProjectOverviewDto
{
    public string ProjectId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string AttentionReason { get; set; } = "ok";
    public string? WorstEnvironmentLabel { get; set; }
    public string? WorstSiteKey { get; set; }
    public string AttentionSummary { get; set; } = string.Empty;
    /// <summary>
    /// Starts at the rank for "ok", so an unfilled row sorts like a healthy one.
    /// </summary>
    public int AttentionRank { get; set; } = AttentionReasons.Rank("ok");
    public List<EnvironmentOverviewDto> Environments { get; set; } = [];
}

public sealed class EnvironmentOverviewDto
{
    public string SiteKey { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int SortOrder { get; set; }
    public string? ProjectId { get; set; }
    public string? LatestJobId { get; set; }
    public CrawlJobStatus? LatestStatus { get; set; }
    public DateTimeOffset? LatestStartedAt { get; set; }
    public DateTimeOffset? LatestCompletedAt { get; set; }
    public int ErrorCount { get; set; }
    public int WarningCount { get; set; }
    public int FindingCount { get; set; }
    public int JobCount { get; set; }
    public QuasaZoGrade? SiteGrade { get; set; }
    public QuasaZoGrade? DeployGrade { get; set; }
    /// <summary>True when latest job is queued or running (for optional UI polish).</summary>
    public bool HasActiveJob { get; set; }
    public string AttentionReason { get; set; } = "ok";
    public string AttentionSummary { get; set; } = string.Empty;
    public int AttentionRank { get; set; } = AttentionReasons.Rank("ok");
}

public sealed class AttentionTargetDto
{
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string Reason { get; set; } = "ok";
    public string? ProjectId { get; set; }
    public string? EnvironmentLabel { get; set; }
    public string? SiteKey { get; set; }
}

public static class ProjectsOverviewBuilder
{
    public static ProjectsOverviewDto Build(
        IReadOnlyList<EnvironmentGroupDefinition> projects,
        IReadOnlyList<JobSiteDirectoryItemDto> directory,
        IReadOnlyList<CrawlJobSummaryDto> jobs,
        bool hasPaidEntitlement,
        DateTimeOffset? utcNow = null,
        DateTimeOffset? generatedAt = null)
    {
        // One clock value is passed to every assessment, so all rows are judged at the same
        // instant. Passing utcNow makes the output repeatable.
        var now = utcNow ?? DateTimeOffset.UtcNow;
        // Null collections are treated as empty rather than throwing.
        var projectList = projects ?? Array.Empty<EnvironmentGroupDefinition>();
        var directoryItems = directory ?? Array.Empty<JobSiteDirectoryItemDto>();
        var jobList = jobs ?? Array.Empty<CrawlJobSummaryDto>();
        var jobsBySite = GroupJobsBySiteKey(jobList);

        // Directory entries with a blank site key are dropped. Ties in rank are broken by a
        // case-insensitive site key, which keeps the order stable across calls.
        var allMonitorsSorted = directoryItems
            .Where(d => !string.IsNullOrWhiteSpace(d.SiteKey))
            .Select(d => BuildMonitorRow(d, jobsBySite, now))
            .OrderBy(e => e.AttentionRank)
            .ThenBy(e => e.SiteKey, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // On the free path, project definitions are ignored entirely, and the recommendation can
        // only come from monitors.
        if (!hasPaidEntitlement)
        {
            return new ProjectsOverviewDto
            {
                GeneratedAt = generatedAt ?? now,
                HasPaidEntitlement = false,
                RecommendedAttention = PickRecommendedFromMonitors(allMonitorsSorted),
                Projects = [],
                UnassignedMonitors = [],
                Monitors = allMonitorsSorted
            };
        }

        var projectRows = projectList
            .Select(p => BuildProject(p, jobsBySite, now))
            .OrderBy(p => p.AttentionRank)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Member keys are normalized before matching, so a site that belongs to any project, even
        // to several, is left out of the unassigned list.
        var assignedSiteKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var project in projectList)
        {
            foreach (var member in project.Members)
            {
                var key = CrawlSiteKeys.Normalize(member.SiteKey);
                if (!string.IsNullOrWhiteSpace(key))
                    assignedSiteKeys.Add(key);
            }
        }

        // Filtering keeps allMonitorsSorted's rank order, which PickRecommended's
        // first-lowest-rank scan relies on.
        var unassigned = allMonitorsSorted
            .Where(m => !assignedSiteKeys.Contains(CrawlSiteKeys.Normalize(m.SiteKey)))
            .ToList();

        return new ProjectsOverviewDto
        {
            GeneratedAt = generatedAt ?? now,
            HasPaidEntitlement = true,
            RecommendedAttention = PickRecommended(projectRows, unassigned),
            Projects = projectRows,
            UnassignedMonitors = unassigned,
            Monitors = allMonitorsSorted
        };
    }

    public static EnvironmentOverviewDto ToEnvironmentOverview(
        string siteKey,
        ProjectsAttention.Assessment assessment,
        int jobCount = 0,
        string? label = null,
        int sortOrder = 0,
        string? projectId = null)
    {
        // With no job, all counts are zero and every latest field stays null. FindingCount is
        // errors plus warnings, for example 3 + 2 = 5.
        var job = assessment.Job;
        var errors = job?.ErrorCount ?? 0;
        var warnings = job?.WarningCount ?? 0;

        // HasActiveJob needs both a Queued or Running status and a null CompletedAt. A Running job
        // that already has a completion time counts as inactive.
        return new EnvironmentOverviewDto
        {
            SiteKey = CrawlSiteKeys.Normalize(siteKey),
            Label = label,
            SortOrder = sortOrder,
            ProjectId = projectId,
            LatestJobId = job?.JobId,
            LatestStatus = job?.Status,
            LatestStartedAt = job?.StartedAt,
            LatestCompletedAt = job?.CompletedAt,
            ErrorCount = errors,
            WarningCount = warnings,
            FindingCount = errors + warnings,
            JobCount = jobCount,
            SiteGrade = job?.SiteGrade,
            DeployGrade = job?.RunDiff?.DeployGrade,
            HasActiveJob = job is { Status: CrawlJobStatus.Queued or CrawlJobStatus.Running, CompletedAt: null },
            AttentionReason = assessment.Reason,
            AttentionSummary = assessment.Summary,
            AttentionRank = assessment.Rank
        };
    }

    public static ProjectOverviewDto RollupProject(
        EnvironmentGroupDefinition project,
        IReadOnlyList<EnvironmentOverviewDto> environments)
    {
        // The first row after sorting is the project's worst environment. SortOrder decides
        // between equal ranks.
        var ordered = environments
            .OrderBy(e => e.AttentionRank)
            .ThenBy(e => e.SortOrder)
            .ToList();

        var worst = ordered.FirstOrDefault();
        var reason = worst?.AttentionReason ?? "ok";
        var summary = worst?.AttentionSummary;
        // An empty project gets the summary "No environments", and a worst environment with a null
        // summary gets "OK". The project rank is recomputed from the reason rather than copied
        // from that environment.
        if (summary == null)
            summary = ordered.Count == 0 ? "No environments" : "OK";

        return new ProjectOverviewDto
        {
            ProjectId = project.Id,
            Name = project.Name,
            AttentionReason = reason,
            WorstEnvironmentLabel = worst?.Label,
            WorstSiteKey = worst?.SiteKey,
            AttentionSummary = summary,
            AttentionRank = AttentionReasons.Rank(reason),
            Environments = ordered
        };
    }

    public static AttentionTargetDto? PickRecommended(
        IReadOnlyList<ProjectOverviewDto> projects,
        IReadOnlyList<EnvironmentOverviewDto> unassignedMonitors)
    {
        // Only projects whose reason needs attention count. The strict less-than keeps the
        // earliest project among equal ranks.
        AttentionTargetDto? bestProject = null;
        var bestProjectRank = int.MaxValue;
        foreach (var p in projects)
        {
            if (!AttentionReasons.NeedsAttention(p.AttentionReason))
                continue;
            if (p.AttentionRank >= bestProjectRank)
                continue;
            bestProjectRank = p.AttentionRank;
            bestProject = ToProjectAttentionTarget(p);
        }

        // Unassigned monitors are only consulted when no project needs attention.
        if (bestProject != null)
            return bestProject;

        AttentionTargetDto? bestMonitor = null;
        var bestMonitorRank = int.MaxValue;
        foreach (var m in unassignedMonitors)
        {
            if (!AttentionReasons.NeedsAttention(m.AttentionReason))
                continue;
            if (m.AttentionRank >= bestMonitorRank)
                continue;
            bestMonitorRank = m.AttentionRank;
            bestMonitor = ToMonitorAttentionTarget(m);
        }

        return bestMonitor;
    }

    public static AttentionTargetDto? PickRecommendedFromMonitors(IReadOnlyList<EnvironmentOverviewDto> monitors)
    {
        // Takes the first entry that needs attention, so it returns the most urgent one only when
        // the list is already sorted by rank, as Build's list is.
        var first = monitors.FirstOrDefault(m => AttentionReasons.NeedsAttention(m.AttentionReason));
        return first != null ? ToMonitorAttentionTarget(first) : null;
    }

    public static AttentionTargetDto ToProjectAttentionTarget(ProjectOverviewDto project)
    {
        // A label "Staging" with the summary "3 errors" gives "Staging: 3 errors". Without a
        // label, only the summary is used.
        var where = project.WorstEnvironmentLabel;
        var detail = string.IsNullOrWhiteSpace(where)
            ? project.AttentionSummary
            : $"{where}: {project.AttentionSummary}";

        return new AttentionTargetDto
        {
            Title = project.Name,
            Detail = detail,
            Reason = project.AttentionReason,
            ProjectId = project.ProjectId,
            EnvironmentLabel = project.WorstEnvironmentLabel,
            SiteKey = project.WorstSiteKey
        };
    }

    private static AttentionTargetDto ToMonitorAttentionTarget(EnvironmentOverviewDto monitor)
    {
        // Monitor targets leave ProjectId and EnvironmentLabel null, because the site belongs to
        // no project.
        return new AttentionTargetDto
        {
            Title = DisplaySiteLabel(monitor.SiteKey),
            Detail = monitor.AttentionSummary,
            Reason = monitor.AttentionReason,
            SiteKey = monitor.SiteKey
        };
    }

    private static ProjectOverviewDto BuildProject(
        EnvironmentGroupDefinition project,
        IReadOnlyDictionary<string, List<CrawlJobSummaryDto>> jobsBySite,
        DateTimeOffset now)
    {
        // Members are ordered by SortOrder here, but RollupProject re-sorts them by rank first.
        var environments = project.Members
            .OrderBy(m => m.SortOrder)
            .Select(m =>
            {
                var siteKey = CrawlSiteKeys.Normalize(m.SiteKey);
                // A site with no jobs leaves siteJobs null, which is passed to the assessment, and
                // its job count becomes 0.
                jobsBySite.TryGetValue(siteKey, out var siteJobs);
                var assessment = ProjectsAttention.AssessSiteJobs(siteJobs, now);
                return ToEnvironmentOverview(
                    siteKey,
                    assessment,
                    siteJobs?.Count ?? 0,
                    m.Label,
                    m.SortOrder,
                    project.Id);
            })
            .ToList();
        return RollupProject(project, environments);
    }

    private static EnvironmentOverviewDto BuildMonitorRow(
        JobSiteDirectoryItemDto directoryItem,
        IReadOnlyDictionary<string, List<CrawlJobSummaryDto>> jobsBySite,
        DateTimeOffset now)
    {
        var siteKey = CrawlSiteKeys.Normalize(directoryItem.SiteKey);
        // Unlike project rows, the job count comes from the directory entry rather than from the
        // grouped job list.
        jobsBySite.TryGetValue(siteKey, out var siteJobs);
        var assessment = ProjectsAttention.AssessSiteJobs(siteJobs, now);
        return ToEnvironmentOverview(
            siteKey,
            assessment,
            directoryItem.JobCount,
            label: null,
            sortOrder: 0,
            projectId: null);
    }

    private static Dictionary<string, List<CrawlJobSummaryDto>> GroupJobsBySiteKey(
        IReadOnlyList<CrawlJobSummaryDto> jobs)
    {
        // Ordinal matching means keys from CrawlSiteKeys.FromJob must match normalized member and
        // directory keys exactly. Each list keeps the jobs in their input order.
        var bySite = new Dictionary<string, List<CrawlJobSummaryDto>>(StringComparer.Ordinal);
        foreach (var job in jobs)
        {
            var siteKey = CrawlSiteKeys.FromJob(job);
            if (string.IsNullOrWhiteSpace(siteKey))
                continue;
            if (!bySite.TryGetValue(siteKey, out var list))
            {
                list = [];
                bySite[siteKey] = list;
            }

            list.Add(job);
        }

        return bySite;
    }

    private static string DisplaySiteLabel(string siteKey)
    {
        // "example.com:8080/path" parses to host "example.com", dropping the port and the path. A
        // key that cannot form a URI is returned trimmed.
        if (!Uri.TryCreate($"https://{siteKey.Trim()}/", UriKind.Absolute, out var rootUri))
            return siteKey.Trim();
        return rootUri.Host;
    }
}
