/*
 * One API key as a list entry, described by its prefix, plan, timestamps and two flags. The flags
 * are stored as given and are not computed from the timestamps here.
 */
namespace QuasaZo.Shared;

public sealed class ApiKeyListItemDto
{
    public string Id { get; set; } = string.Empty;

    public string KeyPrefix { get; set; } = string.Empty;

    public string PlanId { get; set; } = string.Empty;

    public DateTimeOffset ExpiresAtUtc { get; set; }

    public DateTimeOffset? TrialEndsAtUtc { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; }

    public DateTimeOffset? RevokedAtUtc { get; set; }

    public DateTimeOffset? LastUsedAtUtc { get; set; }

    public bool IsActive { get; set; }

    public bool IsInTrial { get; set; }
}
