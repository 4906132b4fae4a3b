namespace Ixrito;

/// <summary>A key going down, with the modifiers held at that moment.</summary>
public readonly struct KeyEvent
{
    public KeyEvent(Key key, KeyModifiers modifiers)
    {
        Key = key;
        Modifiers = modifiers;
    }

    public Key Key { get; }

    public KeyModifiers Modifiers { get; }

    public bool Shift => (Modifiers & KeyModifiers.Shift) != 0;

    /// <summary>True when Ctrl or Super (⌘) is held: the key is a command shortcut, not text.</summary>
    public bool IsShortcut => (Modifiers & (KeyModifiers.Control | KeyModifiers.Super)) != 0;
}

/// <summary>The host's system clipboard, as plain text.</summary>
public interface IClipboard
{
    string? GetText();

    void SetText(string text);
}

/// <summary>The host's mouse cursor.</summary>
public interface ICursorService
{
    void SetCursor(CursorType cursor);
}
