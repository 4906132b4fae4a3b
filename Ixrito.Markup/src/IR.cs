using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixrito.Markup;

// The Main View's declarative shapes, resolved from the markup into the shape the shell reads.

/// <summary>
/// Main View's DECLARED HEADER ACTION — a button beside the view title, named by its label,
/// with its glyph and its variant.
/// </summary>
public sealed record MainViewHeaderAction(string Label, string Glyph, string Variant);

/// <summary>
/// Main View's DECLARED ACTION-FOOT ACTION — named by its label ("Delete", "Set field", …), with
/// its glyph, its variant, the declared `@enableWhen` text and the condition parsed from it.
/// </summary>
public sealed record MainViewFootAction(string? Label, string? Glyph, string? Variant, string? EnabledWhen, MainViewFootCondition? Condition)
{
    /// <summary>The supported condition form: "at least one (KIND )NOUN ticked", matched
    /// case-insensitively.</summary>
    static readonly Regex AtLeastOne =
        new(@"^at\s+least\s+one\s+(?:(?<kind>\S+)\s+)?(?<noun>\S+)\s+ticked$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The wire name — the label as a slug.</summary>
    public string? Name => MainView.Slug(Label);

    /// <summary>
    /// Whether the action is enabled for the ticked rows. With no declared `@enableWhen` it always
    /// is; a declared text that parsed to no condition never is. Otherwise at least one ticked row
    /// must satisfy the condition — any row when it names no kind, else a row whose kind, read
    /// through <paramref name="cell"/> with <paramref name="kindsFilter"/>, equals the condition's.
    /// </summary>
    public bool EnabledFor(IReadOnlyList<object> ticked, System.Func<object, string, string?> cell, string? kindsFilter)
    {
        System.ArgumentNullException.ThrowIfNull(ticked);
        System.ArgumentNullException.ThrowIfNull(cell);
        // A missing @enableWhen means always enabled, but a declared text that failed to parse
        // disables the action, so this null check must come before the Condition check.
        if (EnabledWhen is null) return true;
        if (Condition is not { } c) return false;

        // An empty ticked list gives a count of zero, so the action is disabled even when the
        // condition names no kind. The kind is compared ordinally, so case must match exactly,
        // even though the regex matched the text ignoring case.
        return ticked.Count(r => c.Kind is null
            || string.Equals(cell(r, kindsFilter), c.Kind, System.StringComparison.Ordinal)) >= 1;
    }

    /// <summary>
    /// Parses a declared condition of the form "at least one (KIND )NOUN ticked", where NOUN is
    /// `line`, `row`, `record` or, when one is given, the <paramref name="singular"/> display noun
    /// (case-insensitive). A KIND, when present, must be one of <paramref name="kinds"/> and not
    /// "All". Any other text returns null.
    /// </summary>
    public static MainViewFootCondition? ParseCondition(string text, IReadOnlyList<string>? kinds, string? singular)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        // Trimming lets the anchored pattern accept surrounding whitespace; inner words may be
        // separated by any run of whitespace.
        var m = AtLeastOne.Match(text.Trim());
        if (!m.Success) return null;
        var noun = m.Groups["noun"].Value;
        // An empty singular never matches, so only the three fixed nouns apply then.
        var ofLine = noun is "line" or "row" or "record"
            || (singular is { Length: > 0 } && string.Equals(noun, singular, System.StringComparison.OrdinalIgnoreCase));
        // Without a kind the condition covers any ticked row, e.g. "at least one row ticked" gives
        // a condition with a null Kind.
        if (!m.Groups["kind"].Success)
            return ofLine ? new MainViewFootCondition(null) : null;
        var kind = m.Groups["kind"].Value;
        // With kinds ["Invoice","All"], "at least one Invoice line ticked" yields Kind "Invoice".
        // "All" is refused even when listed, and a null kinds list refuses every kind.
        return ofLine && kinds is not null && kind != "All" && kinds.Contains(kind, System.StringComparer.Ordinal)
            ? new MainViewFootCondition(kind) : null;
    }
}

/// <summary>
/// The parsed run condition of a Main View foot action: at least one ticked row of the given
/// kind, or of any kind when <c>Kind</c> is null.
/// </summary>
public sealed record MainViewFootCondition(string? Kind);

/// <summary>
/// One declared column of a Main View list row — its data key, its label, its width text and
/// track, its drag floor, whether it is always kept or shown only from a list width, a `right`
/// cell's alignment, a `mono` cell's face, and its dot.
/// </summary>
public sealed record MainViewColumn(
    string Key, string Label, string Width, GridLength Track,
    float Floor, bool Keep, int? From, bool Right, bool Mono, string Dot)
{
    /// <summary>Whether the column stands at a list width: always when kept, else from `From`.</summary>
    public bool ShowsAt(float listWidth) => Keep || listWidth >= From.GetValueOrDefault();
}

/// <summary>The tick state of the Main View list.</summary>
public sealed record MainViewTicks(bool HasTicks, bool DeleteEnabled, string DeleteConfirm)
{
    /// <summary>Whether the foot carries the declared bulk-change group.</summary>
    public bool BulkDesigned { get; init; }

    /// <summary>The declared per-row action names; empty when none are declared.</summary>
    public IReadOnlyList<string> SetActions { get; init; } = System.Array.Empty<string>();

    /// <summary>The single-record delete's declared condition; null when none is declared.</summary>
    public string? DeleteWhen { get; init; }

    /// <summary>Whether the delete button is offered: enabled, or gated by a declared condition.</summary>
    public bool DeleteOffered => DeleteEnabled || DeleteWhen is not null;
}
