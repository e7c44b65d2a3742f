/*
 * Maps a claim authentication error to stopping the runner or entering recovery. A null error and
 * any reason no policy recognises both stop the runner.
 */
using QuasaZo.Shared;

namespace QuasaZo.Agent;

public static class AgentRunnerAuthDecision
{
    public static AgentClaimAuthAction EvaluateClaimAuthFailure(AgentAuthErrorDto? authError)
    {
        if (authError is null)
            return AgentClaimAuthAction.StopRunner;

        // The fatal check runs first, so a reason judged fatal stops the runner even if a later
        // check would also match it.
        if (AgentAuthFailurePolicy.IsFatal(authError.Reason))
            return AgentClaimAuthAction.StopRunner;

        if (AgentAuthFailurePolicy.IsSubscriptionLapsed(authError.Reason))
            return AgentClaimAuthAction.EnterRecovery;

        if (AgentAuthFailurePolicy.IsRecoverable(authError.Reason))
            return AgentClaimAuthAction.EnterRecovery;

        return AgentClaimAuthAction.StopRunner;
    }
}
