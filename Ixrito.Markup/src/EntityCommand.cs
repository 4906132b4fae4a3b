namespace Ixrito.Markup;

/// <summary>
/// Declares entity command action kinds and the slots a command occupies.
/// </summary>
public enum EntityCommandActionKind
{
    Navigate,
    Connector,
    Save,
}

public enum EntityCommandSlot
{
    Header,
    Footer,
    Blade,
}
