/*
 * Builds diagnostic text and error payloads for rejected agent credentials, which are expected to
 * be two base64url segments joined by a dot. SummarizeToken and TokenFingerprint each trim the
 * token and reduce it to short log text. The fingerprint is a truncated SHA-256 hash, so the same
 * token gives the same value wherever it is logged. TryReadPayloadSummary decodes only the first
 * segment as JSON and reads five fields from it; it never checks the second segment.
 * BuildAuthError and BuildSubscriptionLapsedError turn a reason code into an AgentAuthErrorDto,
 * taking the hint from DescribeRejectionHint's table, and nothing here holds state.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuasaZo.Shared;

/// <summary>Safe diagnostics for agent credential authentication failures (never logs secrets).</summary>
public static class AgentCredentialDiagnostics
{
    /// <summary>
    /// Null or whitespace input gives "empty". Otherwise the trimmed token is reported as its
    /// length, its count of dot-separated parts and at most its first 12 characters, e.g. "ab.cd"
    /// gives "len=5; parts=2; prefix=ab.cd".
    /// </summary>
    public static string SummarizeToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return "empty";
        }

        var trimmed = token.Trim();
        var segments = trimmed.Split('.');
        var prefixLength = Math.Min(12, trimmed.Length);
        return $"len={trimmed.Length}; parts={segments.Length}; prefix={trimmed[..prefixLength]}";
    }

    /// <summary>Non-reversible fingerprint for comparing issue vs validate logs (SHA-256 prefix, hex).</summary>
    public static string TokenFingerprint(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return "empty";
        }

        // Trimming first means a token with stray surrounding whitespace hashes the same as the
        // bare token. Only the first 8 of the 32 hash bytes are kept, giving 16 uppercase hex
        // characters.
        var bytes = Encoding.UTF8.GetBytes(token.Trim());
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash.AsSpan(0, 8));
    }

    public sealed record PayloadSummary(
        string Type,
        string AgentId,
        string TenantId,
        int Version,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Returns false with a null summary instead of throwing. The cases are a wrong part count, bad
    /// base64url, invalid JSON, a root that is not an object, a missing or wrongly typed field, or
    /// an expiry outside DateTimeOffset's range, and each ends in a false branch or a catch.
    /// </summary>
    public static bool TryReadPayloadSummary(string? token, out PayloadSummary? summary)
    {
        summary = null;

        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var segments = token.Trim().Split('.');
        // Exactly two parts are required, so a three-part JWT is rejected here before any
        // decoding.
        if (segments.Length != 2)
        {
            return false;
        }

        byte[] payloadBytes;
        try
        {
            payloadBytes = Base64UrlDecode(segments[0]);
        }
        catch
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(payloadBytes);
            var root = document.RootElement;

            // The property names come from nameof, so the JSON must use these exact PascalCase
            // names, and TryGetProperty matches them case-sensitively.
            if (!root.TryGetProperty(nameof(AgentCredentialPayload.Type), out var typeElement) ||
                typeElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            if (!root.TryGetProperty(nameof(AgentCredentialPayload.AgentId), out var agentElement) ||
                agentElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            if (!root.TryGetProperty(nameof(AgentCredentialPayload.TenantId), out var tenantElement) ||
                tenantElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            // Version must be a JSON number that fits in an int, and ExpUnix one that fits in a
            // long. A fractional value or a string fails.
            if (!root.TryGetProperty(nameof(AgentCredentialPayload.Version), out var versionElement) ||
                !versionElement.TryGetInt32(out var version))
            {
                return false;
            }

            if (!root.TryGetProperty(nameof(AgentCredentialPayload.ExpUnix), out var expElement) ||
                !expElement.TryGetInt64(out var expUnix))
            {
                return false;
            }

            summary = new PayloadSummary(
                typeElement.GetString() ?? string.Empty,
                agentElement.GetString() ?? string.Empty,
                tenantElement.GetString() ?? string.Empty,
                version,
                DateTimeOffset.FromUnixTimeSeconds(expUnix));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// tokenPartCount only matters for invalid-token-format, where a count of 3 selects the JWT
    /// hint. A payload, when given, supplies the expiry carried in the response.
    /// </summary>
    public static AgentAuthErrorDto BuildAuthError(string reason, int tokenPartCount = 0, PayloadSummary? payload = null)
    {
        return new AgentAuthErrorDto
        {
            Error = "Agent authentication failed.",
            Reason = reason,
            Hint = DescribeRejectionHint(reason, tokenPartCount),
            ExpiresAtUtc = payload?.ExpiresAtUtc
        };
    }

    /// <summary>
    /// Sets the same fields as BuildAuthError except ExpiresAtUtc, using a fixed reason whose hint
    /// comes from the same table.
    /// </summary>
    public static AgentAuthErrorDto BuildSubscriptionLapsedError()
    {
        return new AgentAuthErrorDto
        {
            Error = "Active paid subscription required.",
            Reason = "subscription-lapsed",
            Hint = DescribeRejectionHint("subscription-lapsed", 0)
        };
    }

    public static string DescribeRejectionHint(string reason, int tokenPartCount)
    {
        // Arms are tried in order, so the guarded three-part invalid-token-format arm must stay
        // above the general one. Any reason not listed falls through to the last hint.
        return reason switch
        {
            "no-credential" =>
                "Send the agent credential in the X-QuasaZo-Agent-Credential header or Authorization: Bearer.",
            "wrong-token-type" =>
                "Token is not an agent credential (expected Type=cred). Use the credential issued at enroll or rotate.",
            "signature-mismatch" =>
                "Credential HMAC does not match API AgentAuth:SigningKey on this worker. Compare TokenFingerprint on issue vs reject logs: if they differ, the token was altered in transit or the wrong value was copied; if they match, restart the Azure Function app so all workers load the same AgentAuth__SigningKey.",
            "invalid-token-format" when tokenPartCount == 3 =>
                "Token looks like a 3-part JWT (often an SWA session token on Authorization). Send only X-QuasaZo-Agent-Credential with the 2-part agent credential.",
            "invalid-token-format" =>
                "Agent credentials are two base64url segments separated by a dot (payload.signature).",
            "version-mismatch" =>
                "Registry credential version differs from the token. Rotate on Customer agents and update every running agent host.",
            "registry-missing" =>
                "Agent is not in the Cosmos agents registry. Enroll or rotate on Customer agents; confirm the agents container exists in production.",
            "token-expired" =>
                "Credential expired. Call POST /api/agents/{agentId}/refresh-credential within the grace window (credential or RefreshSecret), or Rotate on Customer agents and update agent config.",
            "invalid-refresh-secret" =>
                "Refresh secret was rejected. Use the secret from the latest enroll/rotate reveal (QuasaZoAgent:RefreshSecret), or Rotate on Customer agents.",
            "revoked" =>
                "Agent was revoked. Enroll a new agent or contact your operator.",
            "agent-mismatch" =>
                "Credential agentId does not match the route agentId.",
            "subscription-lapsed" =>
                "Renew at /pricing, or POST /api/api-keys/sync-expiry if Stripe is still active, then enroll or rotate the agent credential. Heartbeat remains allowed so the fleet stays visible.",
            _ => "See Agent credential rejected logs for Reason and compare SigningKeyFingerprint with Agent auth initialized at startup."
        };
    }

    private static byte[] Base64UrlDecode(string value)
    {
        // Maps the URL-safe alphabet back to standard base64 and restores the padding. A length of
        // 3 mod 4 gets one "=" and 2 mod 4 gets two, e.g. "YWI" becomes "YWI=". A length of 1 mod
        // 4 is left as is, Convert.FromBase64String throws, and TryReadPayloadSummary catches it.
        var base64 = value.Replace('-', '+').Replace('_', '/');
        switch (base64.Length % 4)
        {
            case 2:
                base64 += "==";
                break;
            case 3:
                base64 += "=";
                break;
        }

        return Convert.FromBase64String(base64);
    }
}
