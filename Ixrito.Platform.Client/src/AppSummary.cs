/*
 * Holds an app's id, name, environment id and current published version id as one immutable record
 * compared by value.
 */
using System.Text.Json;

namespace Ixrito.Platform.Client;

public sealed record AppSummary(string Id, string Name, string EnvironmentId, string CurrentPublishedVersionId);
