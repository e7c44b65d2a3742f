namespace QuasaZo.Shared;

/// <summary>How the backend builds the HTTP request body for user webhooks (authenticated workers only).</summary>
public enum NotificationWebhookPayloadFormat
{
    /// <summary>Full schedule-aligned notification JSON (default; backward compatible).</summary>
    GenericJson = 0,

    /// <summary>Slack Incoming Webhooks–compatible minimal payload.</summary>
    Slack = 1,

    /// <summary>Microsoft Teams Incoming Webhooks – Adaptive Card attachment.</summary>
    Teams = 2,
}
