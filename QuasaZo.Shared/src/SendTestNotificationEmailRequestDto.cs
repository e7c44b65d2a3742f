namespace QuasaZo.Shared;

public sealed class SendTestNotificationEmailRequestDto
{
    /// <summary>Optional address for this request only.</summary>
    public string? NotificationEmail { get; set; }
}
