/*
 * Turns API results into console text: indented JSON, aligned column tables, padded key/value
 * lines, and helpers for timestamps and truncation. Tables are sized in two passes. The first
 * measures every header and cell. The second writes a header row, a dash separator and the rows,
 * with two spaces between columns.
 */
using System.Text.Json;
using QuasaZo.Shared;

namespace QuasaZo.Cli;

internal static class CloudCliFormatter
{
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    public static void WriteJson<T>(TextWriter output, T value)
        => output.WriteLine(JsonSerializer.Serialize(value, JsonOptions));

    public static void WriteTable(TextWriter output, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // With no rows, only "(none)" is written; the header is not printed either.
        if (rows.Count == 0)
        {
            output.WriteLine("(none)");
            return;
        }

        var widths = new int[headers.Count];
        for (var i = 0; i < headers.Count; i++)
        {
            widths[i] = headers[i].Length;
        }

        foreach (var row in rows)
        {
            // Cells beyond the header count are ignored, and short rows leave the remaining widths
            // unchanged; FormatRow later pads missing cells as empty. Example: headers Id and
            // Status with row abc123, ok give widths 6 and 6.
            for (var i = 0; i < widths.Length && i < row.Count; i++)
            {
                widths[i] = Math.Max(widths[i], row[i].Length);
            }
        }

        output.WriteLine(FormatRow(headers, widths));
        output.WriteLine(FormatSeparator(widths));
        foreach (var row in rows)
        {
            output.WriteLine(FormatRow(row, widths));
        }
    }

    public static void WriteKeyValues(TextWriter output, IReadOnlyList<(string Key, string Value)> pairs)
    {
        // Keys are padded to the longest key, with two spaces before the value. An empty list
        // writes nothing.
        var width = pairs.Count == 0 ? 0 : pairs.Max(p => p.Key.Length);
        foreach (var (key, value) in pairs)
        {
            output.WriteLine($"{key.PadRight(width)}  {value}");
        }
    }

    public static string FormatTimestamp(DateTimeOffset? value)
    {
        if (!value.HasValue)
        {
            return "";
        }

        // Always shown in UTC with invariant culture, to the minute. Null gives an empty string.
        return value.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value ?? "";
        }

        // The result is exactly maxLength long including the ellipsis, so "abcdef" with 4 gives
        // "abc…". maxLength must be at least 1 for the slice to be valid.
        return value[..(maxLength - 1)] + "…";
    }

    private static string FormatRow(IReadOnlyList<string> cells, int[] widths)
    {
        var builder = new System.Text.StringBuilder();
        for (var i = 0; i < widths.Length; i++)
        {
            if (i > 0)
            {
                builder.Append("  ");
            }

            var cell = i < cells.Count ? cells[i] : "";
            builder.Append(cell.PadRight(widths[i]));
        }

        // TrimEnd drops the padding after the last column, so lines carry no trailing spaces.
        return builder.ToString().TrimEnd();
    }

    private static string FormatSeparator(int[] widths)
    {
        var builder = new System.Text.StringBuilder();
        for (var i = 0; i < widths.Length; i++)
        {
            if (i > 0)
            {
                builder.Append("  ");
            }

            builder.Append(new string('-', widths[i]));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Copies ApiJson.Options so CLI output uses the same serializer settings as the API client,
    /// adds indentation, and leaves the shared instance unchanged.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions()
    {
        return new JsonSerializerOptions(ApiJson.Options)
        {
            WriteIndented = true,
        };
    }
}
