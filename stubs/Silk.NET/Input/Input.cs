// Stand-in for the Silk.NET.Input package (not served by NuGet here): the input types Ixrito.Hosting uses — the input
// context of a window with its mouse and keyboard, their events, key and button names, the clipboard and standard cursors.
// Key and MouseButton values are GLFW's key and button numbers (see GlfwInput.cs).
using System.Numerics;

namespace Silk.NET.Input;

/// <summary>The input devices of one window.</summary>
public interface IInputContext
{
    IReadOnlyList<IMouse> Mice { get; }
    IReadOnlyList<IKeyboard> Keyboards { get; }
}

/// <summary>A mouse over the window; positions are in the window's screen coordinates, from its top-left corner.</summary>
public interface IMouse
{
    /// <summary>Where the pointer was last seen.</summary>
    Vector2 Position { get; }
    /// <summary>The cursor shown over the window.</summary>
    ICursor Cursor { get; }
    event Action<IMouse, Vector2>? MouseMove;
    event Action<IMouse, MouseButton>? MouseDown;
    event Action<IMouse, MouseButton>? MouseUp;
    /// <summary>Wheel steps: Y vertical (positive away from the user), X horizontal.</summary>
    event Action<IMouse, ScrollWheel>? Scroll;
}

/// <summary>A keyboard of the window; it also reaches the system clipboard.</summary>
public interface IKeyboard
{
    /// <summary>Raised when a key goes down, and again while it repeats; the number is the platform scancode.</summary>
    event Action<IKeyboard, Key, int>? KeyDown;
    /// <summary>Raised when a key is released; the number is the platform scancode.</summary>
    event Action<IKeyboard, Key, int>? KeyUp;
    /// <summary>Raised for each character typed (text input, after the keyboard layout).</summary>
    event Action<IKeyboard, char>? KeyChar;
    /// <summary>Whether <paramref name="key"/> is held now.</summary>
    bool IsKeyPressed(Key key);
    /// <summary>The system clipboard's text; empty when it holds none.</summary>
    string ClipboardText { get; set; }
}

/// <summary>The cursor shown over a window.</summary>
public interface ICursor
{
    CursorType Type { get; set; }
    /// <summary>The shape shown while <see cref="Type"/> is <see cref="CursorType.Standard"/>.</summary>
    StandardCursor StandardCursor { get; set; }
}

/// <summary>How a cursor is drawn.</summary>
public enum CursorType
{
    /// <summary>One of the window system's standard shapes.</summary>
    Standard,
}

/// <summary>The window system's standard cursor shapes.</summary>
public enum StandardCursor
{
    Default,
    IBeam,
    Crosshair,
    Hand,
    HResize,
    VResize,
}

/// <summary>One scroll of the wheel or touchpad.</summary>
public readonly record struct ScrollWheel(float X, float Y);

/// <summary>Mouse buttons (GLFW's button numbers).</summary>
public enum MouseButton
{
    Left = 0,
    Right = 1,
    Middle = 2,
}

/// <summary>Keys by their place on a US keyboard (GLFW's key numbers); keys not named here arrive as their number.</summary>
public enum Key
{
    Unknown = -1,
    Space = 32,
    Apostrophe = 39,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    Number0 = 48, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
    Semicolon = 59,
    Equal = 61,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftBracket = 91,
    BackSlash = 92,
    RightBracket = 93,
    GraveAccent = 96,
    Escape = 256,
    Enter = 257,
    Tab = 258,
    Backspace = 259,
    Delete = 261,
    Right = 262,
    Left = 263,
    Down = 264,
    Up = 265,
    Home = 268,
    End = 269,
    F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    KeypadEnter = 335,
    ShiftLeft = 340,
    ControlLeft = 341,
    AltLeft = 342,
    SuperLeft = 343,
    ShiftRight = 344,
    ControlRight = 345,
    AltRight = 346,
    SuperRight = 347,
}
