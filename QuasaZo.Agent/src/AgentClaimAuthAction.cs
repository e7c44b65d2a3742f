namespace QuasaZo.Agent;

/// <summary>
/// What the runner does after a claim is refused for authentication, as decided by
/// <see cref="AgentRunnerAuthDecision.EvaluateClaimAuthFailure"/>.
/// </summary>
public enum AgentClaimAuthAction
{
    StopRunner,
    EnterRecovery,
}
