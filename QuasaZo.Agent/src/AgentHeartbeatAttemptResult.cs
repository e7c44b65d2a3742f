using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// Outcome of a single heartbeat attempt.
/// </summary>
public sealed record AgentHeartbeatAttemptResult(bool Success, AgentAuthErrorDto? AuthError);
