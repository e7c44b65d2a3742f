namespace QuasaZo.Shared;

/// <summary>
/// Счётчики одной фазы bootstrap migration project storage.
/// </summary>
public sealed record ProjectMigrationPhaseResult(
    int Scanned,
    int WouldChange,
    int Changed,
    int Skipped,
    int Failed);

/// <summary>
/// Нефатальный конфликт при миграции project storage.
/// </summary>
public sealed record ProjectMigrationConflict(
    string Kind,
    string Message,
    string? DocumentId = null,
    string? OrganizationId = null);
