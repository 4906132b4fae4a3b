namespace Ixrito.Drayage.Application;

/// <summary>
/// What a picker is currently looking for, taken apart.
/// </summary>
public sealed record LocodeQuery(
    string? Text = null,
    string? FirstCountry = null,
    string? Country = null,
    LocodeKind Kind = LocodeKind.All,
    IReadOnlyCollection<string>? Excluding = null);
