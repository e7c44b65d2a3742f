namespace QuasaZo.Shared;

/// <summary>
/// Turns grade metrics into letter grades. Both grades first compute a 0–100 score and then read
/// the letter off fixed percentage bands (90/80/70/60), so a site grade and a deploy grade with
/// the same score show the same letter; <see cref="QuasaZoGrade.NumericScore"/> carries the
/// letter's grade points (GPA: A 4.0 … F 0.0).
/// </summary>
public static class QuasaZoGradeRules
{
    /// <summary>Weight of a warning page against an error page in the site score.</summary>
    public const double WarningPageWeight = 0.25;

    /// <summary>Points a deploy loses for each new error finding.</summary>
    public const double NewErrorPenalty = 10;

    /// <summary>Points a deploy loses for each new warning finding.</summary>
    public const double NewWarningPenalty = 2;

    /// <summary>
    /// A failed crawl is an F whatever its counts; otherwise the score is the share of pages
    /// without errors, with warning pages counted at a quarter. Example: 12 pages, 3 with errors
    /// and 4 with warnings give 100 − 25 − 8.3 = 66.7, a D.
    /// </summary>
    public static SiteGradeResult ComputeSiteGrade(SiteGradeMetrics metrics)
    {
        if (metrics.CrawlFailed)
            return new SiteGradeResult(ToGrade(0, "Crawl failed"));

        var score = 100 * (1 - metrics.ErrorPageRatio - (WarningPageWeight * metrics.WarningPageRatio));
        return new SiteGradeResult(ToGrade(score));
    }

    /// <summary>
    /// Without a baseline there is nothing to grade, so the result is the first baseline. The score
    /// loses the share of compared pages that gained errors (in percent) plus a fixed penalty per
    /// new error and new warning, so one new error keeps a deploy out of the A band. Resolved
    /// findings do not earn points back: a deploy is graded on what it broke.
    /// </summary>
    public static DeployGradeResult ComputeDeployGrade(DeployGradeMetrics metrics)
    {
        if (!metrics.HasBaseline)
            return DeployGradeResult.FirstBaseline();

        var score = 100
            - (100 * metrics.NewErrorUrlRatio)
            - (NewErrorPenalty * metrics.NewErrorCount)
            - (NewWarningPenalty * metrics.NewWarningCount);
        return new DeployGradeResult(ToGrade(score));
    }

    /// <summary>Letter for a 0–100 score: A from 90, B from 80, C from 70, D from 60, else F.</summary>
    public static QuasaZoGradeLetter LetterForScore(double score) => score switch
    {
        >= 90 => QuasaZoGradeLetter.A,
        >= 80 => QuasaZoGradeLetter.B,
        >= 70 => QuasaZoGradeLetter.C,
        >= 60 => QuasaZoGradeLetter.D,
        _ => QuasaZoGradeLetter.F
    };

    private static QuasaZoGrade ToGrade(double score, string? label = null)
    {
        var letter = LetterForScore(Math.Clamp(score, 0, 100));
        return new QuasaZoGrade
        {
            Letter = letter,
            Label = label ?? LabelFor(letter),
            // Tone and letter share one order (Success pairs with A, Danger with F).
            Tone = (QuasaZoGradeTone)letter,
            NumericScore = 4 - (int)letter
        };
    }

    private static string LabelFor(QuasaZoGradeLetter letter) => letter switch
    {
        QuasaZoGradeLetter.A => "Excellent",
        QuasaZoGradeLetter.B => "Good",
        QuasaZoGradeLetter.C => "Fair",
        QuasaZoGradeLetter.D => "Poor",
        _ => "Failing"
    };
}
