/*
 * Shared serializer settings: camelCase names and enum values on write, case-insensitive property
 * matching on read, and null properties left out of the output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuasaZo.Shared;

public static class ApiJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        }
    };
}
