namespace QuasaZo.Shared;

/// <summary>
/// Canonical letter on the <c>A</c>→<c>F</c> grade funnel (percentage bands). API may send JSON strings; deserialization binds to this enum.
/// </summary>
public enum QuasaZoGradeLetter
{
    /// <summary>
    /// Implicitly numbered 0 through 4 in order; there is no E.
    /// </summary>
    A,
    B,
    C,
    D,
    F
}
