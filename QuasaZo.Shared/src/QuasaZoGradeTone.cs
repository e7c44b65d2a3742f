namespace QuasaZo.Shared;

/// <summary>Letter-grade UI band aligned with <see cref="QuasaZoGradeLetter"/> / <c>gradeLetter</c> values a, b, c, d, f (JSON strings).</summary>
public enum QuasaZoGradeTone
{
    /// <summary>
    /// Same order as QuasaZoGradeLetter: Success pairs with A, Danger with F.
    /// </summary>
    Success,
    Good,
    Caution,
    Warning,
    Danger
}
