/*
 * Logs a credential expiry notice each time the token's expiry moves into a more urgent tier. The
 * expiry time is read from the token payload and mapped to a tier. A caller-held ref value
 * remembers the last tier logged, so repeated calls at the same tier stay quiet. Falling back out
 * of the window resets that value, so a later approach logs again.
 */
using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// Logs credential expiry warnings as the token approaches expiry (and once more at the critical boundary).
/// </summary>
internal static class AgentCredentialExpiryWarnings
{
    /// <summary>
    /// The caller must keep lastLoggedUrgency across calls. An unreadable token returns without
    /// touching it.
    /// </summary>
    public static void LogIfNeeded(
        ILogger logger,
        string? credentialToken,
        ref CredentialExpiryUrgency lastLoggedUrgency)
    {
        if (!AgentCredentialDiagnostics.TryReadPayloadSummary(credentialToken, out var payload) || payload is null)
            return;

        var urgency = AgentCredentialExpiryPolicy.ResolveUrgency(payload.ExpiresAtUtc, DateTimeOffset.UtcNow);
        if (urgency == CredentialExpiryUrgency.None)
        {
            // Resetting here means that once a renewed token later nears expiry, its warnings are
            // logged again from the start.
            lastLoggedUrgency = CredentialExpiryUrgency.None;
            return;
        }

        // Relies on the enum's numeric order rising with urgency, so each tier logs at most once
        // until a reset.
        if (urgency <= lastLoggedUrgency)
            return;

        lastLoggedUrgency = urgency;
        // Rounded up, so 2.1 days left reads as 3. The warning case also floors this at 1, so it
        // never shows 0.
        var daysRemaining = (int)Math.Ceiling((payload.ExpiresAtUtc - DateTimeOffset.UtcNow).TotalDays);

        switch (urgency)
        {
            case CredentialExpiryUrgency.Warning:
                // The doubled braces make {agentId} appear literally in the message instead of
                // being read as a template placeholder.
                logger.LogWarning(
                    "Agent credential expires in {DaysRemaining} day(s) at {ExpiresAtUtc:u}. "
                    + "Auto-refresh will attempt POST /api/agents/{{agentId}}/refresh-credential; "
                    + "ensure AgentId is known and optionally configure QuasaZoAgent:CredentialTokenFile to persist the new token.",
                    Math.Max(daysRemaining, 1),
                    payload.ExpiresAtUtc);
                break;
            case CredentialExpiryUrgency.Urgent:
                logger.LogError(
                    "Agent credential expires within 24 hours at {ExpiresAtUtc:u}. "
                    + "Auto-refresh will attempt soon; configure CredentialTokenFile for durable renewals, "
                    + "or Rotate on Customer agents if refresh fails.",
                    payload.ExpiresAtUtc);
                break;
            case CredentialExpiryUrgency.Expired:
                logger.LogError(
                    "Agent credential expired at {ExpiresAtUtc:u}. "
                    + "Auto-refresh will attempt within the API grace window; otherwise Rotate on Customer agents and update this host.",
                    payload.ExpiresAtUtc);
                break;
        }
    }
}
