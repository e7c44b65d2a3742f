/*
 * Counts dofollow and nofollow incoming links for one target URL; Interlocked increments let
 * concurrent crawl workers share an instance.
 */
using System.Threading;

namespace QuasaZo.Crawling;

internal sealed class IncomingLinkStats
{
    private int _dofollow;
    private int _nofollow;

    public int Dofollow => _dofollow;

    public int Nofollow => _nofollow;

    public void Add(bool nofollow)
    {
        if (nofollow)
            Interlocked.Increment(ref _nofollow);
        else
            Interlocked.Increment(ref _dofollow);
    }
}
