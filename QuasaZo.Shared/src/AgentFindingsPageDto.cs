/*
 * Data holder pairing a list of finding items with a nullable cursor and total count.
 */
using System.Collections.Generic;

namespace QuasaZo.Shared;

public sealed class AgentFindingsPageDto
{
    public string? NextCursor { get; set; }

    public int TotalCount { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<AgentFindingItemDto> Items { get; set; } = new();
}
