/*
 * Carries one finding's URL, severity, check name and message for run-diff top-finding lists.
 */
namespace QuasaZo.Shared;

public sealed record CrawlCompletedFindingSnippet(string Url, string Severity, string CheckName, string Message);
