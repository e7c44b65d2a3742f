/*
 * Reason codes for a site's attention state, each with a sort rank and a display label.
 */
namespace QuasaZo.Shared;

/// <summary>Machine reasons for a site's need-to-know state on the customer console.</summary>
public static class AttentionReasons
{
    public const string Failed = "failed";
    public const string DeployRegression = "deploy-regression";
    public const string SiteGrade = "site-grade";
    public const string HighFindings = "high-findings";
    public const string Stale = "stale";
    public const string Ok = "ok";

    /// <summary>
    /// Lower ranks are more urgent. An unknown code ranks 4, tying with Stale, and matching is
    /// exact and case-sensitive, so "Failed" counts as unknown.
    /// </summary>
    public static int Rank(string reason) => reason switch
    {
        Failed => 0,
        DeployRegression => 1,
        SiteGrade => 2,
        HighFindings => 3,
        Stale => 4,
        Ok => 5,
        _ => 4
    };

    public static string DisplayLabel(string reason) => reason switch
    {
        Failed => "Failed",
        DeployRegression => "Deploy regression",
        SiteGrade => "Site grade",
        HighFindings => "Findings",
        Stale => "Stale",
        Ok => "OK",
        _ => "Needs attention"
    };

    /// <summary>
    /// Null or empty means no attention is needed. Any other value except "ok", even an unknown
    /// one, needs attention.
    /// </summary>
    public static bool NeedsAttention(string reason) =>
        !string.IsNullOrEmpty(reason) && !string.Equals(reason, Ok, StringComparison.Ordinal);
}
