/*
 * Groups of site keys with labels and a sort order. Each new group receives a fresh hyphen-free
 * GUID as its Id.
 */
namespace QuasaZo.Shared;

public sealed class EnvironmentGroupDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public List<EnvironmentGroupMember> Members { get; set; } = [];
}

public sealed class EnvironmentGroupMember
{
    public string SiteKey { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public int SortOrder { get; set; }
}
