/*
 * Turns crawl schedule recurrences into cron strings and checks cron expressions with the Cronos
 * parser. ScheduleCronHelper reads ScheduleRecurrence, and ScheduleDefinition holds a saved
 * schedule's site, crawl options, recurrence, ownership and last-run or skip state.
 */
using Cronos;

namespace QuasaZo.Shared;

public static class ScheduleCronHelper
{
    public static string? TryBuildCronExpression(ScheduleRecurrence recurrence)
    {
        // Any non-null expression counts as set, even an empty one, so only recurrences without an
        // expression and with a preset produce output here.
        if (recurrence.CronExpression != null)
            return null;

        if (recurrence.Preset is not { } preset)
            return null;

        var hour = recurrence.TimeOfDay.Hour;
        var minute = recurrence.TimeOfDay.Minute;
        // Daily at 09:30 gives "30 9 * * *". Weekly with no DayOfWeek falls back to Monday and
        // gives "30 9 * * 1", since Sunday is 0. Seconds in TimeOfDay are dropped.
        return preset switch
        {
            SchedulePreset.Daily => $"{minute} {hour} * * *",
            SchedulePreset.Weekly =>
                $"{minute} {hour} * * {(int)(recurrence.DayOfWeek ?? DayOfWeek.Monday)}",
            _ => null
        };
    }

    public static bool IsValidCronExpression(string expression)
    {
        // Any parse exception becomes false. Cronos's default format takes five fields, so a
        // six-field expression with seconds is rejected.
        try
        {
            _ = CronExpression.Parse(expression);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

public sealed class ScheduleDefinition
{
    /// <summary>
    /// A new 32-hex-digit GUID without hyphens is generated for each instance unless it is
    /// overwritten.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string SitemapUrl { get; set; } = string.Empty;
    public CrawlOptions CrawlOptions { get; set; } = new();
    public ScheduleRecurrence Recurrence { get; set; } = new();
    public bool Enabled { get; set; } = true;
    public DateTimeOffset? LastRunAt { get; set; }
    public string? LastRunJobId { get; set; }

    /// <summary>Set when a run was skipped because another crawl was already active for the owner.</summary>
    public DateTimeOffset? LastSkippedAt { get; set; }
    public string? OwnerUserId { get; set; }
    public string? OrganizationId { get; set; }
}

public sealed class ScheduleRecurrence
{
    /// <summary>Standard five-field cron expression when set; otherwise preset is used.</summary>
    public string? CronExpression { get; set; }
    public SchedulePreset? Preset { get; set; }
    public TimeOnly TimeOfDay { get; set; }
    public DayOfWeek? DayOfWeek { get; set; }
}
