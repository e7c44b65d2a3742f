using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// Proactive refresh and renewal-failure decisions for runner credentials.
/// </summary>
public static class AgentCredentialRefreshPolicy
{
    /// <summary>
    /// True when the credential is inside its expiry warning urgency tier (warning / urgent / expired).
    /// </summary>
    public static bool ShouldRefreshProactively(DateTimeOffset expiresAtUtc, DateTimeOffset nowUtc)
        => AgentCredentialExpiryPolicy.ResolveUrgency(expiresAtUtc, nowUtc) != CredentialExpiryUrgency.None;

    /// <summary>
    /// A token whose payload cannot be read never triggers a proactive refresh, so renewal then
    /// depends on the server reporting a failure.
    /// </summary>
    public static bool ShouldRefreshProactively(string? credentialToken, DateTimeOffset nowUtc)
    {
        if (!AgentCredentialDiagnostics.TryReadPayloadSummary(credentialToken, out var payload) || payload is null)
            return false;

        return ShouldRefreshProactively(payload.ExpiresAtUtc, nowUtc);
    }

    /// <summary>
    /// Matches only the exact ordinal reason text, so a different case or spelling is not treated
    /// as expiry.
    /// </summary>
    public static bool IsTokenExpiredClaimFailure(AgentAuthErrorDto? authError)
        => authError is not null
           && string.Equals(authError.Reason, "token-expired", StringComparison.Ordinal);
}
