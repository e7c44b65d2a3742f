/*
 * Compares the page results of two crawl runs. Pages are keyed by URL, case-insensitively, by
 * trimming trailing slashes in SameSite mode or by a normalized path in PathAligned mode. A page
 * present in only one run, or with a differing status, title, description or findings, counts as
 * changed. CountUrlsChanged returns just the count of such pages. BuildPageDiffs turns them into
 * ranked, capped diff records, and ComputePathCoverage counts which normalized paths the runs
 * share, whatever the mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaZo.Shared
{
    public static class CrawlPageResultDiffMetrics
    {
        /// <summary>
        /// Default cap on the number of diff records BuildPageDiffs returns; the total it reports
        /// is not capped.
        /// </summary>
        public const int MaxPageDiffs = 100;

        /// <summary>
        /// A null or empty previous list yields 0 even when current has pages, while current is
        /// iterated directly and must be non-null. Findings are compared as multisets of
        /// fingerprints, not by their order.
        /// </summary>
        public static int CountUrlsChanged(
            IReadOnlyList<CrawlPageResultDto> previous,
            IReadOnlyList<CrawlPageResultDto> current,
            CrawlCompareMode mode = CrawlCompareMode.SameSite)
        {
            if (previous == null || previous.Count == 0)
            {
                return 0;
            }

            var previousByKey = ToByPageKey(previous, mode);
            var currentByKey = ToByPageKey(current, mode);
            // The union uses the same case-insensitive comparer as the dictionaries, so a key in
            // both runs is visited once.
            var allUrls = previousByKey.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var k in currentByKey.Keys)
            {
                allUrls.Add(k);
            }

            var changed = 0;
            foreach (var urlKey in allUrls)
            {
                previousByKey.TryGetValue(urlKey, out var before);
                currentByKey.TryGetValue(urlKey, out var after);
                // A key missing from either run means the page appeared or disappeared, which
                // counts as one change.
                if (before == null || after == null)
                {
                    changed++;
                    continue;
                }

                if (before.StatusCode != after.StatusCode ||
                    !StringEqualsNormalized(before.Title, after.Title) ||
                    !StringEqualsNormalized(before.Description, after.Description))
                {
                    changed++;
                    continue;
                }

                // Findings are only fingerprinted once the cheaper status, title and description
                // checks have all matched.
                if (!FindingSetEquals(before, after, mode))
                {
                    changed++;
                }
            }

            return changed;
        }

        /// <summary>
        /// Returns the count of all differing pages together with the sorted list, cut to maxPages.
        /// For example, 150 differing pages with the default cap give a total of 150 and a list of
        /// 100.
        /// </summary>
        public static PageDiffBuildResult BuildPageDiffs(
            IReadOnlyList<CrawlPageResultDto> baseline,
            IReadOnlyList<CrawlPageResultDto> current,
            CrawlCompareMode mode = CrawlCompareMode.SameSite,
            int maxPages = MaxPageDiffs)
        {
            if (baseline == null || baseline.Count == 0)
            {
                // With no baseline there is nothing to diff against, so pages only in current are
                // not reported either.
                return new PageDiffBuildResult(0, []);
            }

            var baselineByPath = ToByPageKey(baseline, mode);
            var currentByPath = ToByPageKey(current, mode);
            var allPaths = baselineByPath.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var path in currentByPath.Keys)
            {
                allPaths.Add(path);
            }

            var diffs = new List<CrawlRunPageDiffDto>();
            foreach (var path in allPaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                baselineByPath.TryGetValue(path, out var before);
                currentByPath.TryGetValue(path, out var after);

                if (before == null)
                {
                    // The key came from one of the two maps, so when before is null, after is set.
                    diffs.Add(BuildOnlyOnCurrent(path, after!));
                    continue;
                }

                if (after == null)
                {
                    diffs.Add(BuildOnlyOnBaseline(path, before));
                    continue;
                }

                // Returns null for pages identical in both runs, which keeps unchanged pages out
                // of the diffs.
                var changed = TryBuildChangedPage(path, before, after, mode);
                if (changed != null)
                {
                    diffs.Add(changed);
                }
            }

            var sorted = SortAndCapPageDiffs(diffs, maxPages);
            // diffs.Count is taken before the cap, so callers can tell how many records were
            // dropped.
            return new PageDiffBuildResult(diffs.Count, sorted);
        }

        /// <summary>
        /// Counts distinct normalized paths, treating a null list as empty. For example, baseline
        /// {/a, /b} and current {/b, /c} give one baseline-only path, one current-only path and one
        /// matched path.
        /// </summary>
        public static PathAlignmentCoverage ComputePathCoverage(
            IReadOnlyList<CrawlPageResultDto> baseline,
            IReadOnlyList<CrawlPageResultDto> current)
        {
            var baselinePaths = CollectPathKeys(baseline);
            var currentPaths = CollectPathKeys(current);
            var matched = baselinePaths.Intersect(currentPaths, StringComparer.OrdinalIgnoreCase).Count();
            return new PathAlignmentCoverage(
                baselinePaths.Count - matched,
                currentPaths.Count - matched,
                matched);
        }

        /// <summary>
        /// Fields are joined with the U+001F separator so that text in one field cannot run into
        /// the next. A null detail fingerprints the same as an empty one.
        /// </summary>
        public static string FindingFingerprint(string url, CrawlFindingDto finding, CrawlCompareMode mode = CrawlCompareMode.SameSite)
        {
            var detail = finding.Detail ?? string.Empty;
            // The page key is part of the fingerprint, lowercased as page keys compare
            // case-insensitively, so in SameSite mode the same finding on URLs differing only by
            // trailing slash or letter case still matches.
            var pageKey = mode == CrawlCompareMode.PathAligned
                ? UrlCompareKey.NormalizePath(url)
                : url.TrimEnd('/');
            return $"{finding.Severity}\u001F{finding.CheckName}\u001F{finding.Message}\u001F{detail}\u001F{pageKey.ToLowerInvariant()}";
        }

        /// <summary>
        /// Duplicate paths collapse into one entry, so the coverage counts are of distinct paths.
        /// </summary>
        private static HashSet<string> CollectPathKeys(IReadOnlyList<CrawlPageResultDto> pages)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (pages == null)
            {
                return set;
            }

            foreach (var page in pages)
            {
                set.Add(UrlCompareKey.NormalizePath(page.Url));
            }

            return set;
        }

        /// <summary>
        /// A later page with the same key overwrites an earlier one, so only the last page per key
        /// is compared.
        /// </summary>
        private static Dictionary<string, CrawlPageResultDto> ToByPageKey(
            IReadOnlyList<CrawlPageResultDto> pages,
            CrawlCompareMode mode)
        {
            var map = new Dictionary<string, CrawlPageResultDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var page in pages)
            {
                var key = PageKey(page, mode);
                map[key] = page;
            }

            return map;
        }

        /// <summary>
        /// In SameSite mode only trailing slashes are dropped, so a URL ending in "/" and the same
        /// URL without it share a key.
        /// </summary>
        private static string PageKey(CrawlPageResultDto page, CrawlCompareMode mode)
        {
            return mode == CrawlCompareMode.PathAligned
                ? UrlCompareKey.NormalizePath(page.Url)
                : page.Url.TrimEnd('/');
        }

        /// <summary>
        /// Null, empty and whitespace-only values all compare equal. After trimming, the comparison
        /// is case-sensitive.
        /// </summary>
        private static bool StringEqualsNormalized(string? a, string? b)
        {
            return string.Equals(a?.Trim() ?? string.Empty, b?.Trim() ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// The counts are checked first so the two sorted lists have equal length and can be
        /// compared index by index. Sorting makes the result independent of finding order, and
        /// duplicates must occur equally often on both pages.
        /// </summary>
        private static bool FindingSetEquals(
            CrawlPageResultDto pageA,
            CrawlPageResultDto pageB,
            CrawlCompareMode mode)
        {
            if (pageA.Findings.Count != pageB.Findings.Count)
            {
                return false;
            }

            var fingerprintsA = pageA.Findings
                .Select(f => FindingFingerprint(pageA.Url, f, mode))
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
            var fingerprintsB = pageB.Findings
                .Select(f => FindingFingerprint(pageB.Url, f, mode))
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();

            for (var i = 0; i < fingerprintsA.Count; i++)
            {
                if (!string.Equals(fingerprintsA[i], fingerprintsB[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Every finding of a page that has disappeared is listed as resolved, ordered by severity
        /// and then by check name.
        /// </summary>
        private static CrawlRunPageDiffDto BuildOnlyOnBaseline(string path, CrawlPageResultDto page)
        {
            return new CrawlRunPageDiffDto
            {
                Path = path,
                Kind = CrawlRunPageDiffKind.OnlyOnBaseline,
                BaselineUrl = page.Url,
                BaselineStatusCode = page.StatusCode,
                BaselineTitle = page.Title,
                BaselineDescription = page.Description,
                ResolvedFindings = page.Findings
                    .Select(f => ToDiffFinding(page.Url, f))
                    .OrderBy(f => f.Severity)
                    .ThenBy(f => f.CheckName, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }

        /// <summary>
        /// Every finding of a newly appeared page is listed as new, with the same ordering as for
        /// resolved findings.
        /// </summary>
        private static CrawlRunPageDiffDto BuildOnlyOnCurrent(string path, CrawlPageResultDto page)
        {
            return new CrawlRunPageDiffDto
            {
                Path = path,
                Kind = CrawlRunPageDiffKind.OnlyOnCurrent,
                CurrentUrl = page.Url,
                CurrentStatusCode = page.StatusCode,
                CurrentTitle = page.Title,
                CurrentDescription = page.Description,
                NewFindings = page.Findings
                    .Select(f => ToDiffFinding(page.Url, f))
                    .OrderBy(f => f.Severity)
                    .ThenBy(f => f.CheckName, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }

        /// <summary>
        /// All three field checks and the findings diff are computed up front, because the returned
        /// record carries every flag.
        /// </summary>
        private static CrawlRunPageDiffDto? TryBuildChangedPage(
            string path,
            CrawlPageResultDto baselinePage,
            CrawlPageResultDto currentPage,
            CrawlCompareMode mode)
        {
            var statusChanged = baselinePage.StatusCode != currentPage.StatusCode;
            var titleChanged = !StringEqualsNormalized(baselinePage.Title, currentPage.Title);
            var descriptionChanged = !StringEqualsNormalized(baselinePage.Description, currentPage.Description);
            var (newFindings, resolvedFindings) = DiffFindings(baselinePage, currentPage);

            if (!statusChanged && !titleChanged && !descriptionChanged &&
                newFindings.Count == 0 && resolvedFindings.Count == 0)
            {
                return null;
            }

            return new CrawlRunPageDiffDto
            {
                Path = path,
                Kind = CrawlRunPageDiffKind.Changed,
                BaselineUrl = baselinePage.Url,
                CurrentUrl = currentPage.Url,
                BaselineStatusCode = baselinePage.StatusCode,
                CurrentStatusCode = currentPage.StatusCode,
                BaselineTitle = baselinePage.Title,
                CurrentTitle = currentPage.Title,
                BaselineDescription = baselinePage.Description,
                CurrentDescription = currentPage.Description,
                StatusChanged = statusChanged,
                TitleChanged = titleChanged,
                DescriptionChanged = descriptionChanged,
                NewFindings = newFindings
                    .Select(f => ToDiffFinding(currentPage.Url, f))
                    .OrderBy(f => f.Severity)
                    .ThenBy(f => f.CheckName, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                ResolvedFindings = resolvedFindings
                    .Select(f => ToDiffFinding(baselinePage.Url, f))
                    .OrderBy(f => f.Severity)
                    .ThenBy(f => f.CheckName, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }

        /// <summary>
        /// Matches greedily: each current finding claims the first unclaimed baseline finding with
        /// equal content, so duplicates pair off one for one. For example, two identical baseline
        /// findings against one in current give one resolved finding and no new one.
        /// </summary>
        private static (List<CrawlFindingDto> NewFindings, List<CrawlFindingDto> ResolvedFindings) DiffFindings(
            CrawlPageResultDto baselinePage,
            CrawlPageResultDto currentPage)
        {
            // Marks claimed baseline findings so that none can match two current findings.
            var matchedBaseline = new bool[baselinePage.Findings.Count];
            var newFindings = new List<CrawlFindingDto>();

            foreach (var current in currentPage.Findings)
            {
                var match = -1;
                for (var i = 0; i < baselinePage.Findings.Count; i++)
                {
                    if (matchedBaseline[i])
                    {
                        continue;
                    }

                    if (FindingContentEquals(baselinePage.Findings[i], current))
                    {
                        match = i;
                        break;
                    }
                }

                if (match >= 0)
                {
                    matchedBaseline[match] = true;
                }
                else
                {
                    newFindings.Add(current);
                }
            }

            var resolvedFindings = new List<CrawlFindingDto>();
            // Baseline findings left unclaimed no longer appear in current, so they are resolved.
            for (var i = 0; i < baselinePage.Findings.Count; i++)
            {
                if (!matchedBaseline[i])
                {
                    resolvedFindings.Add(baselinePage.Findings[i]);
                }
            }

            return (newFindings, resolvedFindings);
        }

        /// <summary>
        /// Compares content only, without any URL. A null detail equals an empty one, and the
        /// strings compare ordinally.
        /// </summary>
        private static bool FindingContentEquals(CrawlFindingDto left, CrawlFindingDto right)
        {
            return left.Severity == right.Severity &&
                   string.Equals(left.CheckName, right.CheckName, StringComparison.Ordinal) &&
                   string.Equals(left.Message, right.Message, StringComparison.Ordinal) &&
                   string.Equals(left.Detail ?? string.Empty, right.Detail ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tags each finding with the URL of the run it came from: current for new findings,
        /// baseline for resolved ones.
        /// </summary>
        private static CrawlDiffFindingDto ToDiffFinding(string url, CrawlFindingDto finding) => new()
        {
            Url = url,
            Severity = finding.Severity,
            CheckName = finding.CheckName,
            Message = finding.Message,
            Detail = finding.Detail
        };

        /// <summary>
        /// Sorts by rank and then by path, and keeps at most maxPages records. A zero or negative
        /// cap yields an empty list.
        /// </summary>
        private static List<CrawlRunPageDiffDto> SortAndCapPageDiffs(
            IReadOnlyList<CrawlRunPageDiffDto> diffs,
            int maxPages)
        {
            return diffs
                .OrderBy(d => PageDiffSortRank(d))
                .ThenBy(d => d.Path, StringComparer.OrdinalIgnoreCase)
                .Take(maxPages)
                .ToList();
        }

        /// <summary>
        /// A lower rank sorts first. Changed pages come first with new errors (0), then new
        /// warnings (10), then other finding changes (20), then pages present in only one run (25),
        /// then field-only changes (30). The one-run check runs first, so such pages stay at 25
        /// whatever their findings.
        /// </summary>
        private static int PageDiffSortRank(CrawlRunPageDiffDto diff)
        {
            if (diff.Kind is CrawlRunPageDiffKind.OnlyOnBaseline or CrawlRunPageDiffKind.OnlyOnCurrent)
            {
                return 25;
            }

            // Only new findings raise the priority; resolved findings never reach rank 0 or 10.
            if (diff.NewFindings.Exists(f => f.Severity == FindingSeverity.Error))
            {
                return 0;
            }

            if (diff.NewFindings.Exists(f => f.Severity == FindingSeverity.Warning))
            {
                return 10;
            }

            if (diff.NewFindings.Count > 0 || diff.ResolvedFindings.Count > 0)
            {
                return 20;
            }

            if (diff.StatusChanged || diff.TitleChanged || diff.DescriptionChanged)
            {
                return 30;
            }

            return 40;
        }
    }
}
