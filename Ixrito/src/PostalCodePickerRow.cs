namespace Ixrito;

/// <summary>One line in the postal-code picker: a state/county/city/store header, or a ZIP row.</summary>
public sealed record PostalCodePickerRow(
    PostalCodePickerRowKind Kind,
    string Label,
    string Meta,
    string Code,
    bool Checked,
    bool Held,
    string Note);
