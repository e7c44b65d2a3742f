namespace QuasaZo.Shared;

/// <summary>
/// Contract-facing grade object returned by QuasaZo services.
/// </summary>
public sealed record QuasaZoGrade
{
    public QuasaZoGradeLetter Letter { get; init; }

    public string Label { get; init; } = string.Empty;

    public QuasaZoGradeTone Tone { get; init; }

    public double NumericScore { get; init; }

    /// <summary>
    /// Renders the enum member name; an empty Label still leaves the trailing dash.
    /// </summary>
    public string DisplayText => $"{Letter} — {Label}";
}
