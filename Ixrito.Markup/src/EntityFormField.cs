/*
 * Immutable record pairing an entity attribute with the details of its form control; record
 * equality compares Items by reference, not by its contents.
 */
using System.Collections.Generic;

namespace Ixrito.Markup;

public sealed record EntityFormField(
    EntityAttribute Attribute,
    EntityFieldKind Kind,
    string ControlType,
    string ControlName,
    string Label,
    string ValueProperty,
    string? Placeholder,
    IReadOnlyList<string> Items);
