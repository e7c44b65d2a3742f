/*
 * Reports whether feedback succeeded, with an optional error message.
 */
namespace QuasaZo.Shared;

public sealed class FeedbackResponseDto
{
    public bool Ok { get; set; }

    public string? Error { get; set; }
}
