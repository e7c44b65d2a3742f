namespace QuasaZo.Shared;

/// <summary>How a page differs between the baseline run and the current run.</summary>
public enum CrawlRunPageDiffKind
{
    Changed,
    OnlyOnBaseline,
    OnlyOnCurrent
}

/// <summary>Which kind of page the diff's example was taken from.</summary>
public enum CrawlRunDiffExampleKind
{
    None,
    Changed,
    OnlyOnBaseline,
    OnlyOnCurrent
}
