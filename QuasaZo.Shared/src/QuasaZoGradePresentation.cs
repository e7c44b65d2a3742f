namespace QuasaZo.Shared;

/// <summary>
/// Display words for grades, kept in one place so the HTML report and other views caption grades
/// the same way.
/// </summary>
public static class QuasaZoGradePresentation
{
    public const string SiteCaption = "Site grade";

    public const string DeployCaption = "Deploy grade";

    /// <summary>Shown instead of a deploy grade when the run has nothing to compare against.</summary>
    public const string FirstBaselineDeployLabel = "First baseline";

    /// <summary>Placeholder in the letter slot: a first baseline has no letter.</summary>
    public const string FirstBaselineLetter = "—";
}
