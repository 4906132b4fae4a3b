/*
 * Carries one app's id, name, environment and published version as immutable strings.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixrito.Platform.Client;

/// <summary>
/// Record equality compares all four strings by value.
/// </summary>
public sealed record AppRow(
    string Id,
    string Name,
    string EnvironmentId,
    string CurrentPublishedVersionId);
