/*
 * Immutable records carry a schema promote's plan and result back to callers.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixrito.Platform.Client;

/// <summary>View of what a promote would apply.</summary>
public sealed record SchemaIndexPlanView(string Collection, string Name, List<string> Fields, bool Unique);

/// <summary>
/// Groups what a promote would create, ensure or remove, plus warnings, per collection and entity.
/// </summary>
public sealed record SchemaPlanView(
    List<string> CollectionsToCreate,
    List<SchemaIndexPlanView> IndexesToEnsure,
    List<SchemaEntityDiffView> Entities,
    List<string> EntitiesRemoved,
    List<string> Warnings);

/// <summary>
/// Pairs the plan with the target environment, version and dry-run flag.
/// </summary>
public sealed record PromoteResultView(bool DryRun, int Version, string ToEnvironment, SchemaPlanView Plan);
