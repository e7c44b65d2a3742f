/*
 * Pairs an extracted same-site link target with its anchor's nofollow flag.
 */
namespace QuasaZo.Crawling;

internal readonly record struct DiscoveredInternalLink(Uri Url, bool Nofollow);
