namespace QuasaZo.Shared;

/// <summary>
/// How close an agent credential is to expiry. The order matters: callers compare tiers with
/// &lt;= to log only when urgency escalates.
/// </summary>
public enum CredentialExpiryUrgency
{
    None,
    Warning,
    Urgent,
    Expired
}

/// <summary>
/// Expiry tiers shared by the agent (warnings, proactive refresh) and the service, so both sides
/// agree on when a credential needs renewing.
/// </summary>
public static class AgentCredentialExpiryPolicy
{
    public static readonly TimeSpan WarningWindow = TimeSpan.FromDays(7);

    public static readonly TimeSpan UrgentWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// Expired at or after the expiry instant, Urgent under 24 hours before it, Warning within
    /// 7 days, else None.
    /// </summary>
    public static CredentialExpiryUrgency ResolveUrgency(DateTimeOffset expiresAtUtc, DateTimeOffset nowUtc)
    {
        var remaining = expiresAtUtc - nowUtc;
        if (remaining <= TimeSpan.Zero)
            return CredentialExpiryUrgency.Expired;
        if (remaining < UrgentWindow)
            return CredentialExpiryUrgency.Urgent;
        return remaining <= WarningWindow ? CredentialExpiryUrgency.Warning : CredentialExpiryUrgency.None;
    }
}

/// <summary>
/// Classifies the reason codes of <see cref="AgentCredentialDiagnostics.BuildAuthError"/> for the
/// agent: a lapsed subscription or a recoverable reason lets it wait and retry, a fatal one needs
/// an operator. Reasons are matched exactly, as the service sends them; an unknown reason is in no
/// class.
/// </summary>
public static class AgentAuthFailurePolicy
{
    public const string SubscriptionLapsed = "subscription-lapsed";

    /// <summary>Refreshing the credential or retrying (after a signing-key restart) can fix these.</summary>
    private static readonly HashSet<string> Recoverable = new(StringComparer.Ordinal)
    {
        "token-expired",
        "signature-mismatch",
    };

    /// <summary>These need a new enrollment, a rotation or a config change by an operator.</summary>
    private static readonly HashSet<string> Fatal = new(StringComparer.Ordinal)
    {
        "no-credential",
        "wrong-token-type",
        "invalid-token-format",
        "version-mismatch",
        "registry-missing",
        "invalid-refresh-secret",
        "revoked",
        "agent-mismatch",
    };

    public static bool IsFatal(string reason) => reason is not null && Fatal.Contains(reason);

    public static bool IsSubscriptionLapsed(string reason) =>
        string.Equals(reason, SubscriptionLapsed, StringComparison.Ordinal);

    public static bool IsRecoverable(string reason) => reason is not null && Recoverable.Contains(reason);
}
