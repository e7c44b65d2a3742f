namespace QuasaZo.Shared;

/// <summary>
/// Stored in <c>notification_delivery_queue_items.DeliveryChannel</c> — must stay stable for background processing.
/// </summary>
public static class NotificationDeliveryChannels
{
    /// <summary>
    /// These strings are persisted in queue rows, so changing an existing value strands items
    /// already queued; add new constants instead.
    /// </summary>
    public const string RegressionEmail = "regression-email";
    public const string FailedEmail = "failed-email";
    public const string AlwaysEmail = "always-email";
    public const string UserWebhook = "user-webhook";
    public const string ExpiryEmail = "expiry-email";
}
