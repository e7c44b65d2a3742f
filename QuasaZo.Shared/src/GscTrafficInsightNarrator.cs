/*
 * Turns daily sitewide Search Console totals and per-page traffic movers into a templated answer
 * to one of three fixed questions, where each claim is linked to evidence. Build works out two
 * adjacent date windows, sums site clicks and impressions inside each, and puts the deltas and the
 * suggested question list into a summary. When a question id is given, BuildAnswer picks one of
 * three builders. Each builder filters and ranks up to five movers, writes claim sentences and
 * tags each claim with evidence keys. FinalizeAnswerEvidence must run after a builder, because
 * claims can cite crawl-diff keys whose evidence entries are only created there.
 */
namespace QuasaZo.Shared;

/// <summary>
/// Builds evidence-backed traffic insight answers from GSC metrics and crawl correlations (no LLM).
/// </summary>
public static class GscTrafficInsightNarrator
{
    /// <summary>
    /// Question ids are lowercase so that the lowercased id in BuildAnswer's switch can match these
    /// constants.
    /// </summary>
    public const string QuestionClicksDrop = "clicks-drop";
    public const string QuestionCtrGains = "ctr-gains";
    public const string QuestionNoindexImpact = "noindex-impact";

    /// <summary>Suggested follow-up questions surfaced beside the traffic chart.</summary>
    public static IReadOnlyList<GscTrafficInsightQuestionDto> SuggestedQuestions { get; } =
    [
        new() { Id = QuestionClicksDrop, Prompt = "Why did clicks drop last period?" },
        new() { Id = QuestionCtrGains, Prompt = "Which pages improved CTR after title or meta changes?" },
        new() { Id = QuestionNoindexImpact, Prompt = "Did noindex or status changes reduce impressions?" },
    ];

    /// <summary>
    /// The period length is movers.PeriodDays when positive, else the mover builder's default. The
    /// end date is referenceEndDate, else movers.CurrentPeriodEnd, else yesterday in UTC. The
    /// summary always carries the windows and site deltas, while Answer stays null for a blank or
    /// unrecognised question id.
    /// </summary>
    public static GscTrafficInsightsSummaryResponseDto Build(
        IReadOnlyList<GscDailySiteMetricsDto> siteMetrics,
        GscTrafficMoversResponseDto movers,
        string? questionId = null,
        DateOnly? referenceEndDate = null)
    {
        var periodDays = movers.PeriodDays > 0 ? movers.PeriodDays : GscTrafficMoverBuilder.DefaultPeriodDays;
        var referenceEnd = referenceEndDate ?? movers.CurrentPeriodEnd;
        if (referenceEnd == default)
        {
            referenceEnd = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-1));
        }

        // Each boundary from movers wins when set, except the current end, which is referenceEnd
        // so that referenceEndDate overrides it; only default (unset) dates are derived. With
        // referenceEnd Mar 28 and 28 days, current is Mar 1–Mar 28 and prior is Feb 1–Feb 29 in a
        // leap year, two equal windows that meet without overlap.
        var currentStart = movers.CurrentPeriodStart != default
            ? movers.CurrentPeriodStart
            : referenceEnd.AddDays(-(periodDays - 1));
        var currentEnd = referenceEnd;
        var priorStart = movers.PriorPeriodStart != default
            ? movers.PriorPeriodStart
            : currentStart.AddDays(-periodDays);
        var priorEnd = movers.PriorPeriodEnd != default
            ? movers.PriorPeriodEnd
            : currentStart.AddDays(-1);

        // Both windows include their start and end days and rows outside them are ignored, so
        // missing days count as zero and a date appearing twice is counted twice.
        var (currentClicks, currentImpressions) = SumSiteMetrics(siteMetrics, currentStart, currentEnd);
        var (priorClicks, priorImpressions) = SumSiteMetrics(siteMetrics, priorStart, priorEnd);

        // A positive delta means the current window beat the prior one; for example, 900 current
        // clicks against 1,200 prior gives -300.
        var siteDeltaClicks = currentClicks - priorClicks;
        var siteDeltaImpressions = currentImpressions - priorImpressions;

        // SuggestedQuestions is copied with ToList, so a caller changing the response list does
        // not alter the shared static list.
        var summary = new GscTrafficInsightsSummaryResponseDto
        {
            GeneratedAt = DateTimeOffset.UtcNow,
            PeriodDays = periodDays,
            CurrentPeriodStart = currentStart,
            CurrentPeriodEnd = currentEnd,
            PriorPeriodStart = priorStart,
            PriorPeriodEnd = priorEnd,
            SiteDeltaClicks = siteDeltaClicks,
            SiteDeltaImpressions = siteDeltaImpressions,
            SuggestedQuestions = SuggestedQuestions.ToList(),
        };

        if (!string.IsNullOrWhiteSpace(questionId))
        {
            // The id is trimmed first, so " ctr-gains " still matches; an unknown id leaves Answer
            // null and skips evidence finalisation.
            summary.Answer = BuildAnswer(questionId.Trim(), summary, movers.Insights, siteDeltaClicks, siteDeltaImpressions);
            if (summary.Answer is not null)
            {
                FinalizeAnswerEvidence(summary.Answer);
            }
        }

        return summary;
    }

    private static GscTrafficInsightAnswerDto? BuildAnswer(
        string questionId,
        GscTrafficInsightsSummaryResponseDto context,
        IReadOnlyList<TrafficMoverInsightDto> insights,
        double siteDeltaClicks,
        double siteDeltaImpressions)
    {
        // The lookup ignores case and the switch below lowercases invariantly, so "CTR-Gains"
        // reaches the same builder. The returned QuestionId comes from the canonical entry rather
        // than the caller's spelling.
        var question = SuggestedQuestions.FirstOrDefault(q => string.Equals(q.Id, questionId, StringComparison.OrdinalIgnoreCase));
        if (question is null)
        {
            return null;
        }

        return questionId.ToLowerInvariant() switch
        {
            QuestionClicksDrop => BuildClicksDropAnswer(question, context, insights, siteDeltaClicks, siteDeltaImpressions),
            QuestionCtrGains => BuildCtrGainsAnswer(question, context, insights),
            QuestionNoindexImpact => BuildNoindexImpactAnswer(question, context, insights),
            _ => null,
        };
    }

    private static GscTrafficInsightAnswerDto BuildClicksDropAnswer(
        GscTrafficInsightQuestionDto question,
        GscTrafficInsightsSummaryResponseDto context,
        IReadOnlyList<TrafficMoverInsightDto> insights,
        double siteDeltaClicks,
        double siteDeltaImpressions)
    {
        var evidence = new List<GscTrafficInsightEvidenceDto>
        {
            CreateMetricsEvidence(context, "metrics-current", "View Search Console chart"),
        };
        var claims = new List<GscTrafficInsightClaimDto>();

        // A mover qualifies on any click loss or on an impression loss beyond 5, so a page that
        // gained clicks but lost many impressions can appear. The worst click loss ranks first,
        // ties go to the larger impression loss, and the top five are kept.
        var droppers = insights
            .Where(i => i.DeltaClicks < 0 || i.DeltaImpressions < -5)
            .OrderBy(i => i.DeltaClicks)
            .ThenBy(i => i.DeltaImpressions)
            .Take(5)
            .ToList();

        // FormatCount drops the sign, so the net figure reads unsigned: a delta of -300 yields
        // "fell by 300 ... (300 net)".
        var sitewideSummary = siteDeltaClicks < 0
            ? $"Site clicks fell by {FormatCount(-siteDeltaClicks)} ({FormatPeriod(context.CurrentPeriodStart, context.CurrentPeriodEnd)}) compared to the prior {context.PeriodDays} days ({FormatCount(siteDeltaClicks)} net)."
            : siteDeltaClicks > 0
                ? $"Site clicks rose by {FormatCount(siteDeltaClicks)} in the current period — no sitewide drop to explain."
                : $"Site clicks were flat across the last two {context.PeriodDays}-day periods.";

        // This claim and the sitewide-decline claim below need opposite signs of siteDeltaClicks,
        // so at most one of them is present, and it precedes any per-page claim.
        if (siteDeltaImpressions < 0 && siteDeltaClicks >= 0)
        {
            claims.Add(new GscTrafficInsightClaimDto
            {
                Text = $"Impressions declined by {FormatCount(-siteDeltaImpressions)} sitewide while clicks held steady — CTR may have improved or rankings shifted.",
                EvidenceKeys = ["metrics-current"],
            });
        }

        if (siteDeltaClicks < 0)
        {
            claims.Insert(0, new GscTrafficInsightClaimDto
            {
                Text = $"Sitewide clicks declined by {FormatCount(-siteDeltaClicks)} versus the prior {context.PeriodDays}-day period.",
                EvidenceKeys = ["metrics-current"],
            });
        }

        // With no droppers and flat or rising clicks, the answer holds only whichever sitewide
        // claim applied, possibly none.
        if (droppers.Count == 0)
        {
            if (siteDeltaClicks < 0)
            {
                claims.Add(new GscTrafficInsightClaimDto
                {
                    Text = "No page-level movers with matching crawl changes were found — the drop may be spread across many URLs or driven by off-page factors.",
                    EvidenceKeys = ["metrics-current"],
                });
            }
        }
        else
        {
            for (var i = 0; i < droppers.Count; i++)
            {
                var mover = droppers[i];
                // Keys are indexed within this answer, so "mover-0" is the worst dropper here and
                // may name a different page in another answer.
                var moverKey = $"mover-{i}";
                evidence.Add(CreateMoverEvidence(moverKey, mover));

                // Keeps up to three distinct check names, compared ignoring case, in the order the
                // crawl changes are listed.
                var changeNames = mover.MatchedCrawlChanges
                    .Select(c => c.CheckName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(3)
                    .ToList();

                var causeClause = changeNames.Count > 0
                    ? $" while {string.Join(", ", changeNames)} changed on a recent crawl"
                    : " with no matching on-page crawl changes in recent runs";

                // Direction words come from the sign while FormatCount shows the magnitude, so a
                // click delta of -12 reads "lost 12 clicks".
                claims.Add(new GscTrafficInsightClaimDto
                {
                    Text = $"{DisplayPath(mover.PageUrl)} {(mover.DeltaClicks > 0 ? "gained" : "lost")} {FormatCount(mover.DeltaClicks)} clicks and {(mover.DeltaImpressions > 0 ? "gained" : "lost")} {FormatCount(mover.DeltaImpressions)} impressions{causeClause}.",
                    EvidenceKeys = BuildMoverEvidenceKeys(moverKey, mover),
                });
            }
        }

        return new GscTrafficInsightAnswerDto
        {
            QuestionId = question.Id,
            Question = question.Prompt,
            Summary = sitewideSummary,
            Claims = claims,
            Evidence = evidence,
        };
    }

    private static GscTrafficInsightAnswerDto BuildCtrGainsAnswer(
        GscTrafficInsightQuestionDto question,
        GscTrafficInsightsSummaryResponseDto context,
        IReadOnlyList<TrafficMoverInsightDto> insights)
    {
        var evidence = new List<GscTrafficInsightEvidenceDto>
        {
            CreateMetricsEvidence(context, "metrics-current", "View Search Console chart"),
        };
        var claims = new List<GscTrafficInsightClaimDto>();

        // Requires a CTR rise above 0.001 and a Title or Meta description change; unlike the
        // noindex filter, these names must match case exactly. The highest CTR gain ranks first,
        // then the larger click gain.
        var risers = insights
            .Where(i => i.DeltaCtr > 0.001 &&
                        i.MatchedCrawlChanges.Any(c =>
                            c.CheckName == "Title" || c.CheckName == "Meta description"))
            .OrderByDescending(i => i.DeltaCtr)
            .ThenByDescending(i => i.DeltaClicks)
            .Take(5)
            .ToList();

        var summary = risers.Count == 0
            ? $"No pages with title or meta description changes showed a meaningful CTR lift in the last {context.PeriodDays} days."
            : $"{risers.Count} page{(risers.Count == 1 ? "" : "s")} gained CTR after title or meta changes — review each overlap below.";

        if (risers.Count == 0)
        {
            claims.Add(new GscTrafficInsightClaimDto
            {
                Text = "Check Traffic movers for pages with click movement but no snippet overlap, or wait for more GSC data after recent deploys.",
                EvidenceKeys = ["metrics-current"],
            });
        }
        else
        {
            for (var i = 0; i < risers.Count; i++)
            {
                var mover = risers[i];
                var moverKey = $"mover-{i}";
                evidence.Add(CreateMoverEvidence(moverKey, mover));
                // The filter above guarantees a matching change, so First finds one; the earliest
                // listed change is used.
                var change = mover.MatchedCrawlChanges.First(c =>
                    c.CheckName == "Title" || c.CheckName == "Meta description");

                // FormatCtrDelta scales the fraction by 100, so a DeltaCtr of 0.0125 reads "CTR
                // rose +1.25 percentage points".
                claims.Add(new GscTrafficInsightClaimDto
                {
                    Text = $"{DisplayPath(mover.PageUrl)} CTR rose {FormatCtrDelta(mover.DeltaCtr)} after {change.CheckName.ToLowerInvariant()} changed ({FormatSnippetChange(change)}).",
                    EvidenceKeys = BuildMoverEvidenceKeys(moverKey, mover),
                });
            }
        }

        return new GscTrafficInsightAnswerDto
        {
            QuestionId = question.Id,
            Question = question.Prompt,
            Summary = summary,
            Claims = claims,
            Evidence = evidence,
        };
    }

    private static GscTrafficInsightAnswerDto BuildNoindexImpactAnswer(
        GscTrafficInsightQuestionDto question,
        GscTrafficInsightsSummaryResponseDto context,
        IReadOnlyList<TrafficMoverInsightDto> insights)
    {
        var evidence = new List<GscTrafficInsightEvidenceDto>
        {
            CreateMetricsEvidence(context, "metrics-current", "View Search Console chart"),
        };
        var claims = new List<GscTrafficInsightClaimDto>();

        // Keeps pages that lost impressions and have a NoIndex, Status or "Only on baseline run"
        // change, ignoring case. The largest impression loss comes first and the top five are
        // kept.
        var impacted = insights
            .Where(i => i.DeltaImpressions < 0 &&
                        i.MatchedCrawlChanges.Any(c =>
                            c.CheckName.Equals("NoIndex", StringComparison.OrdinalIgnoreCase) ||
                            c.CheckName.Equals("Status", StringComparison.OrdinalIgnoreCase) ||
                            c.CheckName.Equals("Only on baseline run", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(i => i.DeltaImpressions)
            .Take(5)
            .ToList();

        var summary = impacted.Count == 0
            ? "No pages with noindex, status, or coverage changes showed a matching impression drop in this period."
            : $"{impacted.Count} page{(impacted.Count == 1 ? "" : "s")} lost impressions alongside indexing or status crawl changes.";

        if (impacted.Count == 0)
        {
            claims.Add(new GscTrafficInsightClaimDto
            {
                Text = "Indexing or HTTP status changes on low-traffic URLs may be below the impression threshold.",
                EvidenceKeys = ["metrics-current"],
            });
        }
        else
        {
            for (var i = 0; i < impacted.Count; i++)
            {
                var mover = impacted[i];
                var moverKey = $"mover-{i}";
                evidence.Add(CreateMoverEvidence(moverKey, mover));
                // Takes the first qualifying change in list order; the filter above ensures one
                // exists.
                var blocking = mover.MatchedCrawlChanges.First(c =>
                    c.CheckName.Equals("NoIndex", StringComparison.OrdinalIgnoreCase) ||
                    c.CheckName.Equals("Status", StringComparison.OrdinalIgnoreCase) ||
                    c.CheckName.Equals("Only on baseline run", StringComparison.OrdinalIgnoreCase));

                claims.Add(new GscTrafficInsightClaimDto
                {
                    Text = $"{DisplayPath(mover.PageUrl)} lost {FormatCount(-mover.DeltaImpressions)} impressions after {blocking.CheckName} changed{FormatBlockingDetail(blocking)}.",
                    EvidenceKeys = BuildMoverEvidenceKeys(moverKey, mover),
                });
            }
        }

        return new GscTrafficInsightAnswerDto
        {
            QuestionId = question.Id,
            Question = question.Prompt,
            Summary = summary,
            Claims = claims,
            Evidence = evidence,
        };
    }

    /// <summary>
    /// Every builder starts its evidence with this entry under "metrics-current", the key that
    /// sitewide claims cite. It always spans the current window.
    /// </summary>
    private static GscTrafficInsightEvidenceDto CreateMetricsEvidence(
        GscTrafficInsightsSummaryResponseDto context,
        string key,
        string label)
    {
        return new GscTrafficInsightEvidenceDto
        {
            Key = key,
            Label = label,
            Kind = "metrics-period",
            PeriodStart = context.CurrentPeriodStart,
            PeriodEnd = context.CurrentPeriodEnd,
        };
    }

    /// <summary>
    /// The key ties this entry to claims through BuildMoverEvidenceKeys; PageUrl is kept in full
    /// while the label shows only the path.
    /// </summary>
    private static GscTrafficInsightEvidenceDto CreateMoverEvidence(string moverKey, TrafficMoverInsightDto mover)
    {
        return new GscTrafficInsightEvidenceDto
        {
            Key = moverKey,
            Label = $"Traffic mover — {DisplayPath(mover.PageUrl)}",
            Kind = "traffic-mover",
            PageUrl = mover.PageUrl,
        };
    }

    /// <summary>
    /// A diff key is cited whenever the mover has a job id, even though no diff evidence exists
    /// yet; FinalizeAnswerEvidence creates that evidence afterwards.
    /// </summary>
    private static List<string> BuildMoverEvidenceKeys(string moverKey, TrafficMoverInsightDto mover)
    {
        var keys = new List<string> { moverKey };
        if (!string.IsNullOrWhiteSpace(mover.CurrentJobId))
        {
            keys.Add($"diff-{mover.CurrentJobId}");
        }

        return keys;
    }

    /// <summary>
    /// The key format, "diff-" followed by the job id, must match the keys built in
    /// BuildMoverEvidenceKeys and parsed in FinalizeAnswerEvidence.
    /// </summary>
    internal static GscTrafficInsightEvidenceDto CreateCrawlDiffEvidence(string jobId)
    {
        return new GscTrafficInsightEvidenceDto
        {
            Key = $"diff-{jobId}",
            Label = "View crawl diff",
            Kind = "crawl-diff",
            JobId = jobId,
        };
    }

    /// <summary>
    /// Adds at most one diff entry per job id, comparing keys ordinally, and nothing for a blank
    /// id.
    /// </summary>
    internal static void AppendCrawlDiffEvidence(
        List<GscTrafficInsightEvidenceDto> evidence,
        TrafficMoverInsightDto mover)
    {
        if (string.IsNullOrWhiteSpace(mover.CurrentJobId))
        {
            return;
        }

        var diffKey = $"diff-{mover.CurrentJobId}";
        if (evidence.Any(e => string.Equals(e.Key, diffKey, StringComparison.Ordinal)))
        {
            return;
        }

        evidence.Add(CreateCrawlDiffEvidence(mover.CurrentJobId));
    }

    /// <summary>Ensures diff evidence exists for crawl-diff keys referenced by claims.</summary>
    internal static void FinalizeAnswerEvidence(GscTrafficInsightAnswerDto answer)
    {
        // Walks every key of every claim; two claims citing the same job share one diff entry,
        // because each key is checked against the growing evidence list.
        foreach (var claim in answer.Claims)
        {
            foreach (var key in claim.EvidenceKeys)
            {
                if (!key.StartsWith("diff-", StringComparison.Ordinal))
                {
                    continue;
                }

                // Strips the prefix, so "diff-abc" yields job id "abc".
                var jobId = key["diff-".Length..];
                if (answer.Evidence.Any(e => string.Equals(e.Key, key, StringComparison.Ordinal)))
                {
                    continue;
                }

                answer.Evidence.Add(CreateCrawlDiffEvidence(jobId));
            }
        }
    }

    /// <summary>
    /// Sums rows whose dates fall within start and end inclusive; a start after end matches nothing
    /// and returns zeros.
    /// </summary>
    private static (double Clicks, double Impressions) SumSiteMetrics(
        IReadOnlyList<GscDailySiteMetricsDto> metrics,
        DateOnly start,
        DateOnly end)
    {
        double clicks = 0;
        double impressions = 0;
        foreach (var row in metrics)
        {
            if (row.Date < start || row.Date > end)
            {
                continue;
            }

            clicks += row.Clicks;
            impressions += row.Impressions;
        }

        return (clicks, impressions);
    }

    private static string DisplayPath(string pageUrl)
    {
        // An absolute URL shrinks to its path and query, so a page with path /blog and query ?p=2
        // shows as /blog?p=2; relative or unparsable strings pass through unchanged.
        return Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri)
            ? uri.PathAndQuery
            : pageUrl;
    }

    private static string FormatPeriod(DateOnly start, DateOnly end)
    {
        // Only the end date carries the year, and month names follow the current culture.
        return $"{start:MMM d}–{end:MMM d, yyyy}";
    }

    private static string FormatCount(double value)
    {
        // The result is always unsigned and rounded to a whole number with group separators; for
        // example, -1234.6 becomes 1,235 under an English culture. Callers add direction words
        // themselves.
        return $"{Math.Abs(value):N0}";
    }

    private static string FormatCtrDelta(double delta)
    {
        // Only positive deltas get an explicit plus; negative ones keep the minus that number
        // formatting already adds.
        var prefix = delta > 0 ? "+" : string.Empty;
        return $"{prefix}{delta * 100:F2} percentage points";
    }

    /// <summary>
    /// With both snippets it shows a truncated before → after; with only one it shows that one
    /// untruncated; with neither it falls back to "updated".
    /// </summary>
    private static string FormatSnippetChange(MatchedCrawlChangeDto change)
    {
        if (!string.IsNullOrWhiteSpace(change.BeforeSnippet) && !string.IsNullOrWhiteSpace(change.AfterSnippet))
        {
            return $"{Truncate(change.BeforeSnippet)} → {Truncate(change.AfterSnippet)}";
        }

        return !string.IsNullOrWhiteSpace(change.AfterSnippet) ? change.AfterSnippet
            : !string.IsNullOrWhiteSpace(change.BeforeSnippet) ? change.BeforeSnippet
            : "updated";
    }

    private static string FormatBlockingDetail(MatchedCrawlChangeDto change)
    {
        // Only Status changes with both snippets get detail; for example, before "200" and after
        // "404" yields " (200 → 404)". Other checks return empty, so the sentence ends after
        // "changed".
        if (change.CheckName.Equals("Status", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(change.BeforeSnippet) &&
            !string.IsNullOrWhiteSpace(change.AfterSnippet))
        {
            return $" ({change.BeforeSnippet} → {change.AfterSnippet})";
        }

        return string.Empty;
    }

    private static string? Truncate(string? value)
    {
        if (value is null)
        {
            return null;
        }

        // Strings of up to 60 characters are kept as they are; longer ones keep their first 57
        // characters plus an ellipsis, so a 75-character title becomes 58 characters.
        return value.Length <= 60 ? value : value[..57] + "…";
    }
}
