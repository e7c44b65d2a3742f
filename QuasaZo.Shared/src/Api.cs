/*
 * Request and response shapes for credential rotation and for creating and listing run share
 * links. These classes only carry data and hold no logic.
 */
namespace QuasaZo.Shared;

public sealed class RotateApiKeyRequestDto
{
    public string Confirm { get; set; } = string.Empty;
}

public sealed class RotateUserWebhookSigningSecretResultDto
{
    /// <summary>Full signing secret (shown once after rotation).</summary>
    public string WebhookSigningSecret { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a newly built result reports a configured secret unless the caller sets
    /// it to false.
    /// </summary>
    public bool WebhookSigningSecretConfigured { get; set; } = true;
}

public sealed class CreateRunShareLinkRequestDto
{
    public string JobId { get; set; } = string.Empty;
    /// <summary>
    /// Null when the request gives no lifetime. Nothing in this class picks a default number of
    /// days.
    /// </summary>
    public int? TtlDays { get; set; }
}

public sealed class CreateRunShareLinkResponseDto
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// The create response carries both the full Token and its TokenPrefix. The list item below
    /// carries only the prefix.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    public string TokenPrefix { get; set; } = string.Empty;
    public string ShareUrl { get; set; } = string.Empty;
    public string JobId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

public sealed class RunShareLinkListItemDto
{
    public string Id { get; set; } = string.Empty;
    public string TokenPrefix { get; set; } = string.Empty;
    public string JobId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public DateTimeOffset? RevokedAtUtc { get; set; }
    public DateTimeOffset? LastAccessedAtUtc { get; set; }
    public bool IsActive { get; set; }
}
