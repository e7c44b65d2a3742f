namespace QuasaZo.Shared;

/// <summary>
/// Decides whether a finding is hidden by the site's ignore rules, so grades count only the
/// findings a user still cares about.
/// </summary>
public static class IgnoreRulesFilter
{
    /// <summary>
    /// A rule matches on its check name (case-insensitive); a blank <see cref="IgnoreRule.UrlPrefix"/>
    /// covers every URL, otherwise the URL must start with it. A prefix written as a root-relative
    /// path ("/blog/") is matched against the URL's path, so one rule serves every host of a site.
    /// The rule's site key is not checked here: callers pass only the rules of the site they grade.
    /// </summary>
    public static bool IsIgnored(string checkName, string url, IReadOnlyList<IgnoreRule>? rules)
    {
        if (rules is null || rules.Count == 0)
            return false;

        foreach (var rule in rules)
        {
            if (string.Equals(rule.CheckName, checkName, StringComparison.OrdinalIgnoreCase)
                && UrlMatches(url, rule.UrlPrefix))
            {
                return true;
            }
        }

        return false;
    }

    private static bool UrlMatches(string url, string? prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
            return true;

        prefix = prefix.Trim();
        if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return true;

        return prefix.StartsWith('/')
            && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.PathAndQuery.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
