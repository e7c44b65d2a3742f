/*
 * Builds the default list of page checks for a crawl. Only the broken-link and CSS-size checks
 * fetch further resources, so they share the caller's page fetcher and the same concurrency limit;
 * the rest take no dependencies.
 */
using QuasaZo.Checking.Checks;
using QuasaZo.Crawling;

namespace QuasaZo.Checking;

public static class CrawlCheckSet
{
    public static IReadOnlyList<ICheck> CreateDefault(PageFetcher pageFetcher, int linkCheckMaxConcurrency)
    {
        // Only the fetcher is validated; the concurrency value is handed on to both fetching
        // checks as given.
        ArgumentNullException.ThrowIfNull(pageFetcher);

        return
        [
            new TitleCheck(),
            new MetaDescriptionCheck(),
            new HeadingCheck(),
            new ImageAltCheck(),
            new CanonicalCheck(),
            new OpenGraphCheck(),
            new TwitterCardCheck(),
            new StructuredDataCheck(),
            new NoIndexCheck(),
            new LowWordCountCheck(),
            new SlowServerResponseCheck(),
            new BrokenLinksCheck(pageFetcher, linkCheckMaxConcurrency),
            new CssFileSizeCheck(pageFetcher, linkCheckMaxConcurrency)
        ];
    }
}
