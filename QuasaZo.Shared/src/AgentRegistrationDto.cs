/*
 * Request and response shapes for enrolling an agent, changing its name or pool, reading its
 * metadata and sending heartbeats. They are plain properties with no validation. Every request
 * field is nullable, so any of them may be absent from incoming JSON.
 */
namespace QuasaZo.Shared;

public sealed class AgentEnrollRequestDto
{
    public string? AgentId { get; set; }

    public string? AgentName { get; set; }

    public string? AgentPoolId { get; set; }
}

public sealed class AgentEnrollResponseDto
{
    public string AgentId { get; set; } = string.Empty;

    public string TenantId { get; set; } = string.Empty;

    /// <summary>
    /// The credential in the two-segment form that AgentCredentialDiagnostics expects when it
    /// inspects rejected tokens.
    /// </summary>
    public string CredentialToken { get; set; } = string.Empty;

    public DateTimeOffset ExpiresAtUtc { get; set; }

    /// <summary>Returned once on enroll/rotate; agents can use it to refresh without an expired bearer credential.</summary>
    public string? RefreshSecret { get; set; }

    public string? AgentName { get; set; }

    public string? AgentPoolId { get; set; }
}

public sealed class AgentPatchRequestDto
{
    public string? AgentName { get; set; }

    public string? AgentPoolId { get; set; }
}

public sealed class AgentMetadataResponseDto
{
    public string AgentId { get; set; } = string.Empty;

    public string? AgentName { get; set; }

    public string? AgentPoolId { get; set; }
}

public sealed class AgentHeartbeatRequestDto
{
    public string? Status { get; set; }

    public string? Version { get; set; }
}

public sealed class AgentHeartbeatResponseDto
{
    public string AgentId { get; set; } = string.Empty;

    public string TenantId { get; set; } = string.Empty;

    public DateTimeOffset ReceivedAtUtc { get; set; }
}
