namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>
/// <c>GET /management/triggers/{name}</c>. Same shape as a list item plus the
/// next N computed upcoming fires.
/// </summary>
public sealed record TriggerDetail(
    string Id,
    TriggerKind Kind,
    string Recurrence,
    bool Enabled,
    IReadOnlyList<string> Pipelines,
    IReadOnlyList<DateTimeOffset> NextFires,
    DateTimeOffset? LastFire);
