namespace Ixrito;

/// <summary>A page a <see cref="ModuleShell"/> tells its width, so it can fold its own columns when narrow.</summary>
public interface ICollapseAware
{
    float CollapseWidth { set; }
}

/// <summary>Dialog content that says how tall it wants to be; the dialog sizes itself around it.</summary>
public interface IDialogContent
{
    float PreferredHeight { get; }
}

/// <summary>A module as the host knows it: a key, a rail entry and the shell it shows.</summary>
public interface IHostedModule
{
    /// <summary>Stable key the host navigates by.</summary>
    string Key { get; }

    /// <summary>The rail's label.</summary>
    string Label { get; }

    /// <summary>The rail's glyph.</summary>
    IconGlyph Glyph { get; }

    /// <summary>The content root.</summary>
    ModuleShell Shell { get; }

    /// <summary>Loads the module's data once it is shown.</summary>
    Task LoadAsync(CancellationToken ct = default);
}

/// <summary>A source of map warnings, read live by <see cref="MapWarningsStrip"/>.</summary>
public interface IMapWarnings
{
    IReadOnlyList<MapWarning> Warnings { get; }
}

/// <summary>
/// A container whose markup children are placed by the container itself rather than added to
/// <see cref="UiElement.Children"/> (a split's two panes, an expander's content).
/// </summary>
public interface IMarkupChildren
{
    IEnumerable<UiElement> MarkupChildren { get; }

    /// <summary>Places a child built from markup; throws InvalidOperationException when no place is left.</summary>
    void AddMarkupChild(UiElement child);
}
