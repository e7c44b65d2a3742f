namespace QuasaZo.Models;

/// <summary>
/// One result of a check on a page. A record for value equality, so the report can merge the
/// findings of URL variants with Distinct; not positional, because callers name the optional
/// fourth argument <c>detail:</c>.
/// </summary>
public sealed record Finding
{
    public Finding(Severity severity, string checkName, string message, string? detail = null)
    {
        Severity = severity;
        CheckName = checkName;
        Message = message;
        Detail = detail;
    }

    public Severity Severity { get; init; }

    public string CheckName { get; init; }

    public string Message { get; init; }

    /// <summary>Evidence shown beside the message, such as the offending URL or value.</summary>
    public string? Detail { get; init; }
}
