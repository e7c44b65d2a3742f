/*
 * One finding in flat form, with its page URL and severity as strings.
 */
namespace QuasaZo.Reporting;

public sealed record SerializedFinding(
    string Url,
    string Severity,
    string CheckName,
    string Message,
    string? Detail);
