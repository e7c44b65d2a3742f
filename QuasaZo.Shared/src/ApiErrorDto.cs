/*
 * Error response body pairing a readable message with a machine code.
 */
namespace QuasaZo.Shared;

public sealed class ApiErrorDto
{
    public string Error { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;
}
