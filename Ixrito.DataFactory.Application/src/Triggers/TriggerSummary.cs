namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>
/// One item of <c>GET /management/triggers</c>.
/// </summary>
public sealed record TriggerSummary(
    string Id,
    TriggerKind Kind,
    string Recurrence,
    bool Enabled,
    IReadOnlyList<string> Pipelines,
    DateTimeOffset? NextFire,
    DateTimeOffset? LastFire = null);
