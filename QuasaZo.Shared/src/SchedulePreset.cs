namespace QuasaZo.Shared;

/// <summary>
/// Calendar cadence (<c>Daily</c> / <c>Weekly</c>) mapped to cron at runtime.
/// </summary>
public enum SchedulePreset
{
    /// <summary>
    /// Explicit numbers keep stored presets stable; each cadence needs its own cron mapping.
    /// </summary>
    Daily = 0,
    Weekly = 1
}
