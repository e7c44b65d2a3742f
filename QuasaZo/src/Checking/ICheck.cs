using QuasaZo.Models;

namespace QuasaZo.Checking;

/// <summary>
/// One page check; the crawler runs every check of <see cref="CrawlCheckSet"/> on each audited
/// page, in order.
/// </summary>
public interface ICheck
{
    Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default);
}
