/*
 * Immutable records that report an organization or project migration run: whether it was a dry
 * run, counters per phase, and the conflicts found.
 */
using System.Collections.Generic;

namespace QuasaZo.Shared;

/// <summary>
/// The seven phase results share one type, so swapping constructor arguments compiles but silently
/// mislabels phases.
/// </summary>
public sealed record OrganizationMigrationResult(
    bool DryRun,
    OrganizationMigrationPhaseResult PersonalOrganizations,
    OrganizationMigrationPhaseResult TeamOrganizations,
    OrganizationMigrationPhaseResult CrawlRuns,
    OrganizationMigrationPhaseResult Schedules,
    OrganizationMigrationPhaseResult PaidApiKeys,
    OrganizationMigrationPhaseResult IgnoreRules,
    OrganizationMigrationPhaseResult EnvironmentGroups,
    IReadOnlyList<OrganizationMigrationConflict> Conflicts);

/// <summary>
/// The record enforces no relation between its counters.
/// </summary>
public sealed record OrganizationMigrationPhaseResult(
    int Scanned,
    int WouldChange,
    int Changed,
    int Skipped,
    int Failed);

public sealed record OrganizationMigrationConflict(
    string Kind,
    string Subject,
    string Details);

public sealed record ProjectMigrationResult(
    bool DryRun,
    ProjectMigrationPhaseResult Projects,
    IReadOnlyList<ProjectMigrationConflict> Conflicts);
