using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// Result of attempting to claim work.
/// </summary>
public sealed record AgentClaimAttemptResult(
    AgentClaimResponseDto? Claim,
    AgentAuthErrorDto? AuthError)
{
    /// <summary>
    /// Depends only on AuthError, so a null Claim without one is not an auth failure.
    /// </summary>
    public bool IsAuthFailure => AuthError is not null;
}
