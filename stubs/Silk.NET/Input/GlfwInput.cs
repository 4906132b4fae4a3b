// Stand-in for the Silk.NET.Input package (not served by NuGet here): the input context of a GLFW window — one mouse and one
// keyboard fed by the window's GLFW callbacks, GLFW's key state, clipboard and standard cursors.
using System.Numerics;
using Silk.NET.Windowing;
using G = Silk.NET.Glfw.Glfw;

namespace Silk.NET.Input;

/// <summary>Input for windows.</summary>
public static class InputWindowExtensions
{
    /// <summary>The mouse and keyboard of <paramref name="window"/>, from the moment the window exists (inside Load).</summary>
    public static IInputContext CreateInput(this IWindow window) => window is GlfwWindow glfw
        ? new GlfwInputContext(glfw)
        : throw new ArgumentException("The window was not made by Window.Create.", nameof(window));
}

/// <summary>
/// Only one mouse and one keyboard are offered, unlike Silk.NET, whose input context also lists
/// gamepads and joysticks.
/// </summary>
internal sealed class GlfwInputContext(GlfwWindow window) : IInputContext
{
    public IReadOnlyList<IMouse> Mice { get; } = [new GlfwMouse(window)];
    public IReadOnlyList<IKeyboard> Keyboards { get; } = [new GlfwKeyboard(window)];
}

internal sealed class GlfwMouse : IMouse
{
    public GlfwMouse(GlfwWindow window)
    {
        var start = window.CursorPosition();
        Position = new Vector2((float)start.X, (float)start.Y);
        Cursor = new GlfwCursor(window);
        window.CursorMoved += (x, y) =>
        {
            Position = new Vector2((float)x, (float)y);
            MouseMove?.Invoke(this, Position);
        };
        window.MouseButton += (button, action) =>
        {
            if (action == G.Press) MouseDown?.Invoke(this, (MouseButton)button);
            else if (action == G.Release) MouseUp?.Invoke(this, (MouseButton)button);
        };
        window.Scrolled += (x, y) => Scroll?.Invoke(this, new ScrollWheel((float)x, (float)y));
    }

    public Vector2 Position { get; private set; }
    public ICursor Cursor { get; }
    public event Action<IMouse, Vector2>? MouseMove;
    public event Action<IMouse, MouseButton>? MouseDown;
    public event Action<IMouse, MouseButton>? MouseUp;
    public event Action<IMouse, ScrollWheel>? Scroll;
}

internal sealed class GlfwCursor(GlfwWindow window) : ICursor
{
    public CursorType Type { get; set { field = value; Apply(); } } = CursorType.Standard;

    public StandardCursor StandardCursor { get; set { field = value; Apply(); } }

    private void Apply()
    {
        if (Type != CursorType.Standard) return;
        window.SetStandardCursor(StandardCursor switch
        {
            StandardCursor.IBeam => G.IBeamCursor,
            StandardCursor.Crosshair => G.CrosshairCursor,
            StandardCursor.Hand => G.HandCursor,
            StandardCursor.HResize => G.HResizeCursor,
            StandardCursor.VResize => G.VResizeCursor,
            _ => 0,
        });
    }
}

internal sealed class GlfwKeyboard : IKeyboard
{
    private readonly GlfwWindow _window;

    public GlfwKeyboard(GlfwWindow window)
    {
        _window = window;
        window.KeyAction += (key, scancode, action) =>
        {
            if (action == G.Release) KeyUp?.Invoke(this, (Key)key, scancode);
            else KeyDown?.Invoke(this, (Key)key, scancode);   // press and repeat
        };
        window.CharTyped += codepoint =>
        {
            if (codepoint > 0x10FFFF || codepoint is >= 0xD800 and <= 0xDFFF) return;
            foreach (var c in char.ConvertFromUtf32((int)codepoint)) KeyChar?.Invoke(this, c);
        };
    }

    public event Action<IKeyboard, Key, int>? KeyDown;
    public event Action<IKeyboard, Key, int>? KeyUp;
    public event Action<IKeyboard, char>? KeyChar;

    public bool IsKeyPressed(Key key) => _window.IsKeyDown((int)key);

    public string ClipboardText
    {
        get => _window.ClipboardText;
        set => _window.ClipboardText = value;
    }
}
