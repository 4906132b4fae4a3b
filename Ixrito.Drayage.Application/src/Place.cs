namespace Ixrito.Drayage.Application;

/// <summary>
/// <see cref="Place"/> is one locode master record in the drayage domain. Its identifier —
/// <see cref="Locode"/> — is the 5-character UN/LOCODE that names a place;
/// <see cref="Name"/> is the human-readable place name (a seaport such as <c>Shanghai</c>);
/// <see cref="Kind"/> distinguishes the kind of place and defaults to <see cref="PlaceKind.Seaport"/>;
/// <see cref="Authority"/> / <see cref="Country"/> / <see cref="TimeZone"/> are optional metadata,
/// each defaulting to empty. <see cref="ComposedLabel"/> is the derived display title:
/// <c>Locode · Name</c>.
/// </summary>
/// <param name="Locode">The 5-character UN/LOCODE identifier.</param>
/// <param name="Name">The human-readable place name — a seaport such as <c>Shanghai</c>.</param>
/// <param name="Kind">The place kind — defaults to <see cref="PlaceKind.Seaport"/>.</param>
/// <param name="Authority">The UN-LOCODE agency — optional metadata.</param>
/// <param name="Country">The country — optional metadata.</param>
/// <param name="TimeZone">The time zone — optional metadata.</param>
public sealed record Place(
    string Locode,
    string Name,
    PlaceKind Kind = PlaceKind.Seaport,
    string Authority = "",
    string Country = "",
    string TimeZone = "")
{
    /// <summary>
    /// <see cref="ComposedLabel"/> is the display title: <c>Locode · Name</c>. Derived.
    /// </summary>
    public string ComposedLabel => $"{Locode} · {Name}";

    /// <summary>
    /// <see cref="NormaliseLocode"/> is the normalisation of a locode identifier — trimmed and
    /// uppercase, so a locode typed in any case or with surrounding whitespace denotes the same place.
    /// </summary>
    /// <param name="locode">The locode text as the caller typed it.</param>
    /// <returns>The normalised identifier, or an empty string when <paramref name="locode"/> is null.</returns>
    public static string NormaliseLocode(string? locode) => locode?.Trim().ToUpperInvariant() ?? "";
}
