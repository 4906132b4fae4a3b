// Stand-in for the Silk.NET.Windowing package (not served by NuGet here): the window types Ixrito.Hosting uses —
// Window.Create, WindowOptions, IWindow and IGLContext — with windows made by GLFW (see GlfwWindow.cs).
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

/// <summary>Creates windows.</summary>
public static class Window
{
    /// <summary>A window with these options. The native window and its GL context are made when <see cref="IWindow.Run"/> starts.</summary>
    public static IWindow Create(WindowOptions options) => new GlfwWindow(options);
}

/// <summary>What a window is created with.</summary>
public struct WindowOptions
{
    /// <summary>Client-area size in screen coordinates.</summary>
    public Vector2D<int> Size { get; set; }
    /// <summary>Window title.</summary>
    public string Title { get; set; }
    /// <summary>Whether the window is shown when it is created.</summary>
    public bool IsVisible { get; set; }
    /// <summary>Stencil bits asked of the default framebuffer; null leaves GLFW's default.</summary>
    public int? PreferredStencilBufferBits { get; set; }
    /// <summary>Red, green, blue and alpha bits asked of the default framebuffer; null leaves GLFW's default.</summary>
    public Vector4D<int>? PreferredBitDepth { get; set; }

    /// <summary>A visible 1280×720 window with GLFW's default framebuffer.</summary>
    public static WindowOptions Default => new()
    {
        Size = new Vector2D<int>(1280, 720),
        Title = "Window",
        IsVisible = true,
    };
}

/// <summary>A window with an OpenGL context, run by an event loop.</summary>
public interface IWindow
{
    /// <summary>Client-area size in screen coordinates; setting it asks the window system to resize.</summary>
    Vector2D<int> Size { get; set; }
    /// <summary>Size of the default framebuffer in pixels.</summary>
    Vector2D<int> FramebufferSize { get; }
    /// <summary>Whether the window is shown.</summary>
    bool IsVisible { get; set; }
    /// <summary>The window's GL context; null until <see cref="Run"/> has made the window.</summary>
    IGLContext? GLContext { get; }

    /// <summary>Raised once after the window and its current GL context exist, before the first Update.</summary>
    event Action? Load;
    /// <summary>Raised with the new client-area size when the window is resized.</summary>
    event Action<Vector2D<int>>? Resize;
    /// <summary>Raised with the new framebuffer size in pixels when it changes.</summary>
    event Action<Vector2D<int>>? FramebufferResize;
    /// <summary>Raised every loop turn with the seconds since the previous Update.</summary>
    event Action<double>? Update;
    /// <summary>Raised every loop turn with the seconds since the previous Render; the buffers are swapped after it.</summary>
    event Action<double>? Render;
    /// <summary>Raised once when the loop ends, while the GL context is still current.</summary>
    event Action? Closing;

    /// <summary>Makes the window, raises Load, then loops (events, Update, Render, swap) until the window is closed.</summary>
    void Run();
    /// <summary>Asks the loop to end; Closing is raised and Run returns after the current turn.</summary>
    void Close();
}

/// <summary>An OpenGL context.</summary>
public interface IGLContext
{
    /// <summary>The address of the GL function <paramref name="proc"/>; false when this context cannot have it.</summary>
    bool TryGetProcAddress(string proc, out nint addr);
}
