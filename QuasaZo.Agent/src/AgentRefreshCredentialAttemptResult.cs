using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// Result of attempting to refresh a credential.
/// </summary>
public sealed record AgentRefreshCredentialAttemptResult(
    AgentEnrollResponseDto? Issued,
    AgentAuthErrorDto? AuthError)
{
    /// <summary>
    /// A response whose token is blank or whitespace still counts as failure.
    /// </summary>
    public bool Success => Issued is not null
        && !string.IsNullOrWhiteSpace(Issued.CredentialToken);
}
