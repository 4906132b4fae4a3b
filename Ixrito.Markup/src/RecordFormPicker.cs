namespace Ixrito.Markup;

/// <summary>
/// The collection's lookup picker (<c>lookup="true"</c>): single-select tree rows route through the
/// command-selected rule and the title-bar two-step binds the row's FK.
/// </summary>
/// <param name="Control">The picked tree control id (display only; the host binds the tree/filter fields).</param>
/// <param name="Options">Command option ids used in the selected rules.</param>
/// <param name="FilterText">The filter text the magnify bar lays down (e.g. <c>colorShadeFilter</c>).</param>
/// <param name="Filter">The <c>filterFields</c> function id, when the section declared one.</param>
/// <param name="Key">The FK binding key (<c>imageMapForColorShadeIndex</c> shape).</param>
/// <param name="Label">The picker's label (<c>Map</c>).</param>
/// <param name="Width">The picker header's width in unscaled px when declared; null otherwise.</param>
public sealed record RecordFormPicker(
    string Control,
    RecordFormOptions Options,
    string FilterText,
    RecordFormPickerFilter? Filter,
    string Key,
    string Label,
    float? Width);
