/*
 * Holds one feedback submission's fields as plain settable properties.
 */
namespace QuasaZo.Shared;

public sealed class FeedbackRequestDto
{
    public string? Page { get; set; }

    public string? Email { get; set; }

    public string? UserLogin { get; set; }

    /// <summary>
    /// Message starts empty rather than null, unlike the optional fields above.
    /// </summary>
    public string Message { get; set; } = string.Empty;
}
