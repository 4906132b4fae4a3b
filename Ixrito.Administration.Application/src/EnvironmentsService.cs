using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Administration.Application;

/// <summary>
/// The environments over <see cref="IEnvironmentAdmin"/> — what the
/// page reads and what it asks for, with the sorting in one place so
/// that reading is always the same order.
/// </summary>
public sealed class EnvironmentsService
{
    private readonly IEnvironmentAdmin _environments;

    public EnvironmentsService(IEnvironmentAdmin environments) => _environments = environments;

    /// <summary>
    /// Ordered by environment type, then by name.
    /// </summary>
    public async Task<PlatformAnswer<IReadOnlyList<AdminEnvironment>>> ListAsync(CancellationToken ct = default)
    {
        // A failed or unanswered read is passed back untouched, with its own detail.
        var read = await _environments.ListAsync(ct).ConfigureAwait(false);
        if (!read.IsAnswered)
        {
            return read;
        }

        // A null list is treated as empty. Type sorts by the enum's numeric order, then names
        // ignoring case, so "Alpha" precedes "beta".
        IReadOnlyList<AdminEnvironment> ordered =
        [
            .. (read.Value ?? [])
                .OrderBy(static e => e.Type)
                .ThenBy(static e => e.Name, StringComparer.OrdinalIgnoreCase),
        ];

        return PlatformAnswer<IReadOnlyList<AdminEnvironment>>.Ok(ordered);
    }

    public Task<PlatformAnswer<AdminEnvironment>> CreateAsync(
        string name,
        EnvironmentType type,
        string? url = null,
        CancellationToken ct = default)
    {
        // Refused here as well as where the field is validated, because
        // this is the only method that becomes a database name.
        var refusal = EnvironmentName.Validate(name);
        // A refused name never reaches the endpoint; the failure carries Rule as its text.
        return refusal is null
            ? _environments.CreateAsync(name, type, url, ct)
            : Task.FromResult(PlatformAnswer<AdminEnvironment>.Failed(refusal));
    }

    /// <summary>
    /// Any value outside the named types, including an undefined cast, shows as "no type"
    /// rather than throwing.
    /// </summary>
    public static string Label(EnvironmentType type) => type switch
    {
        EnvironmentType.Dev => "dev",
        EnvironmentType.Stg => "stg",
        EnvironmentType.Uat => "uat",
        EnvironmentType.Sandbox => "sandbox",
        EnvironmentType.Prod => "prod",
        _ => "no type",
    };
}
