/*
 * Immutable promote result: dry-run flag, version, target environment, collections to create and
 * warnings.
 */
using System.Collections.Generic;

namespace Ixrito.Administration.Application;

public sealed record PromoteOutcome(bool DryRun, int Version, string ToEnvironment, IReadOnlyList<string> CollectionsToCreate, IReadOnlyList<string> Warnings);
