using System.Collections.Generic;
using System.Linq;
namespace Ixrito.Markup;

/// <summary>An endpoint kind a dropdown field can draw its options from.
/// <see cref="ToKind"/> turns it into an <see cref="Ixrito.EndpointKind"/>.</summary>
public sealed record RecordFormEndpointKind(string Kind, string Source, string ComposedLabel, string Holds)
{
    /// <summary>
    /// A null ComposedLabel is passed on as an empty string. Rows and label are passed through
    /// unchanged, and are null when omitted.
    /// </summary>
    public EndpointKind ToKind(System.Collections.Generic.IEnumerable<object> rows = null, string label = null) =>
        new(Kind, label, rows, ComposedLabel ?? "", RecordForm.IdFieldFor(Holds));
}

/// <summary>Author <c>field</c> element: one control of a record form.</summary>
public sealed record RecordFormField(
    string Key, string Label, string Control, float? Width,
    bool ToSection, float FieldAreaWidth, bool Pair,
    string Row, string Placeholder, string PlaceholderOnCreate,
    string Hint, string HintOnCreate, string VisibleWhen, bool FilterOnly, string Derive,
    RecordFormOptions Options)
{
    public bool Required { get; init; }
    public bool ReadOnlyOnEdit { get; init; }
    public bool ReadOnlyOnCreate { get; init; }

    /// <summary>True when the field is read-only in create rendering (when <paramref name="create"/>)
    /// or in edit rendering.</summary>
    public bool ReadOnlyIn(bool create) => create ? ReadOnlyOnCreate : ReadOnlyOnEdit;
    /// <summary>
    /// ReadOnlyIn does not consult this flag.
    /// </summary>
    public bool ReadOnly { get; init; }

    public string EnabledWhen { get; init; }

    public string EnabledBy { get; init; }
    public string Default { get; init; }
    public bool DerivedFromOrganization { get; init; }

    public string DraftFor { get; init; }

    /// <summary>Options per endpoint kind.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, RecordFormOptions> OptionsByKind { get; init; }
        = new System.Collections.Generic.Dictionary<string, RecordFormOptions>();

    /// <summary>Endpoint kinds this field is compatible with.</summary>
    public System.Collections.Generic.IReadOnlyList<RecordFormEndpointKind> Kinds { get; init; }
        = System.Array.Empty<RecordFormEndpointKind>();

    public RecordFormPredicate Visibility { get; init; }

    public RecordFormOptions ScaleRows { get; init; }

    /// <summary>The column fields of a matrix.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Columns { get; init; }
        = System.Array.Empty<string>();

    public string RowControl { get; init; }
    public string Format { get; init; }

    /// <summary>
    /// ToSection takes precedence over Width, and a null Width falls back to the field area. With
    /// FieldAreaWidth 320, Width 120 gives 120, a null Width gives 320, and ToSection gives 320
    /// whatever Width holds.
    /// </summary>
    public float ResolvedWidth => ToSection ? FieldAreaWidth : Width ?? FieldAreaWidth;
}
