namespace QuasaZo.Shared;

/// <summary>Body of an agent auth refusal; <see cref="Reason"/> is one of the reason words of AgentCredentialDiagnostics.</summary>
public sealed class AgentAuthErrorDto
{
    public string Error { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public string? Hint { get; set; }

    public DateTimeOffset? ExpiresAtUtc { get; set; }
}

/// <summary>
/// The signed part of an agent credential. Serialized with default (PascalCase) names, because
/// AgentCredentialDiagnostics reads the properties by <c>nameof</c>.
/// </summary>
public sealed class AgentCredentialPayload
{
    public string Type { get; set; } = "cred";

    public string AgentId { get; set; } = string.Empty;

    public string TenantId { get; set; } = string.Empty;

    public int Version { get; set; }

    public long ExpUnix { get; set; }
}
