/*
 * Result shapes for test email and webhook sends, each holding a message that starts empty, not
 * null.
 */
namespace QuasaZo.Shared;

public sealed class SendTestNotificationEmailResultDto
{
    public string Message { get; set; } = string.Empty;
}

public sealed class SendTestNotificationWebhookResultDto
{
    public string Message { get; set; } = string.Empty;
} 
