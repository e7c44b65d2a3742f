/*
 * Health response whose status and per-check results must both be set at creation.
 */
namespace QuasaZo.Shared;

public sealed class ApiHealthResponseDto
{
    public required string Status { get; init; }

    public required IReadOnlyDictionary<string, string> Checks { get; init; }
}
