/*
 * Builds the agent host and runs it until shutdown.
 */
using QuasaZo.Agent;

AgentHost.Build(args).Run();
