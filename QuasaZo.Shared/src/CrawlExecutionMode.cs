namespace QuasaZo;

/// <summary>
/// Where a scan runs: the hosted crawler (the default) or a customer-hosted agent. In the root
/// namespace because the core's options and the Shared DTOs both name it.
/// </summary>
public enum CrawlExecutionMode
{
    Cloud,
    Agent
}
