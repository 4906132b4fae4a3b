namespace Ixrito.Settings;

/// <summary>
/// What a setting holds, and so which editor its row draws and which getter reads it.
/// Several names stand for one kind: <see cref="Integer"/> and <see cref="Number"/> are
/// <see cref="Int"/> (whole numbers — every caller that says Number defines an integer field).
/// </summary>
public enum SettingKind
{
    /// <summary>Free text, edited in a text box.</summary>
    Text,
    /// <summary>A whole number, edited in a numeric box.</summary>
    Int,
    /// <summary>A decimal number, edited in a numeric box with two decimals.</summary>
    Double,
    /// <summary>On or off, edited with a switch.</summary>
    Bool,
    /// <summary>One of <see cref="SettingDefinition.EnumValues"/>, edited in a combo box.</summary>
    Enum,
    /// <summary>No value: a button that invokes the setting's id.</summary>
    Action,
    /// <summary>A color; drawn by the editor the host supplies.</summary>
    Color,
    /// <summary>A font; drawn by the editor the host supplies.</summary>
    FontSpec,

    /// <summary>The same kind as <see cref="Int"/>.</summary>
    Integer = Int,
    /// <summary>The same kind as <see cref="Int"/>.</summary>
    Number = Int,
}
