using System.Collections.Generic;
using SkiaSharp;

namespace Ixrito.Settings;

/// <summary>
/// One setting. <see cref="Kind"/> decides the control the UI draws — a new setting
/// declares its kind and gets UI + persistence with no bespoke UI code.
/// </summary>
public sealed class SettingDefinition
{
    /// <summary>Dotted key, e.g. <c>panel.show_file_list</c>.</summary>
    public required string Id { get; init; }
    /// <summary>Short human label.</summary>
    public string Label { get; init; } = "";
    /// <summary>One-line help text shown above the control.</summary>
    public string Description { get; init; } = "";
    /// <summary>Settings-panel section.</summary>
    public string Category { get; init; } = "";
    /// <summary>
    /// Kind picks the editor that the row draws and the type the store reads and writes.
    /// </summary>
    public required SettingKind Kind { get; init; }
    /// <summary>Default value (primitive matching <see cref="Kind"/>); null when the setting has no single value.</summary>
    public object? Default { get; init; }
    /// <summary>Allowed values for <see cref="SettingKind.Enum"/>.</summary>
    public IReadOnlyList<string>? EnumValues { get; init; }
    /// <summary>
    /// A read-only setting is shown as text, with no Reset button and no source label.
    /// </summary>
    public bool ReadOnly { get; init; }
    /// <summary>Which settings file the value belongs to.</summary>
    public SettingScope Scope { get; init; }
}
