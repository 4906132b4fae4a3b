// Stand-in for the Silk.NET.Windowing package (not served by NuGet here): the IWindow implementation over GLFW
// (libglfw.so.3 from Debian). One GLFW window with its GL context, made and current on the thread that calls Run.
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Silk.NET.Maths;
using static Silk.NET.Glfw.Glfw;

namespace Silk.NET.Windowing;

internal sealed unsafe class GlfwWindow : IWindow, IGLContext
{
    /// <summary>The loop draws at most this many frames a second: a display without vertical sync (Xvfb) would otherwise spin.</summary>
    private const double FrameSeconds = 1.0 / 60;

    private WindowOptions _options;
    private GCHandle _self;
    private Vector2D<int> _size;
    private Vector2D<int> _framebufferSize;
    private bool _eglContext;
    private bool _closeRequested;
    private ExceptionDispatchInfo? _fault;
    private readonly Dictionary<int, nint> _cursors = new();

    public GlfwWindow(WindowOptions options)
    {
        _options = options;
        _size = options.Size;
        _framebufferSize = options.Size;
    }

    /// <summary>The native GLFW window; 0 before Run has made it and after it has ended.</summary>
    internal nint Handle { get; private set; }

    public Vector2D<int> Size
    {
        get => _size;
        set
        {
            if (Handle == 0) { _options.Size = value; _size = value; _framebufferSize = value; }
            else glfwSetWindowSize(Handle, value.X, value.Y);   // the size callback reports the size the window system gives
        }
    }

    public Vector2D<int> FramebufferSize => _framebufferSize;

    public bool IsVisible
    {
        get => _options.IsVisible;
        set
        {
            _options.IsVisible = value;
            if (Handle == 0) return;
            if (value) glfwShowWindow(Handle); else glfwHideWindow(Handle);
        }
    }

    public IGLContext? GLContext => Handle == 0 ? null : this;

    public event Action? Load;
    public event Action<Vector2D<int>>? Resize;
    public event Action<Vector2D<int>>? FramebufferResize;
    public event Action<double>? Update;
    public event Action<double>? Render;
    public event Action? Closing;

    // Raw GLFW input, read by the input context (Silk.NET.Input).
    internal event Action<double, double>? CursorMoved;
    internal event Action<int, int>? MouseButton;
    internal event Action<double, double>? Scrolled;
    internal event Action<int, int, int>? KeyAction;
    internal event Action<uint>? CharTyped;

    public bool TryGetProcAddress(string proc, out nint addr)
    {
        addr = 0;
        // GLX hands out an address for any name, so names of the other context API are refused here: Skia probes egl* names
        // and would call a bogus address under a GLX context.
        if (_eglContext ? proc.StartsWith("glX", StringComparison.Ordinal) : !proc.StartsWith("gl", StringComparison.Ordinal))
            return false;
        var name = Utf8(proc);
        fixed (byte* p = name) addr = glfwGetProcAddress(p);
        return addr != 0;
    }

    public void Close()
    {
        _closeRequested = true;
        if (Handle != 0) glfwSetWindowShouldClose(Handle, True);
    }

    public void Run()
    {
        Create();
        try
        {
            Load?.Invoke();
            Rethrow();
            var clock = Stopwatch.StartNew();
            double lastUpdate = 0, lastRender = 0;
            while (!ShouldClose())
            {
                var frameStart = clock.Elapsed.TotalSeconds;
                glfwPollEvents();
                Rethrow();
                if (ShouldClose()) break;

                var now = clock.Elapsed.TotalSeconds;
                Update?.Invoke(now - lastUpdate);
                lastUpdate = now;
                if (ShouldClose()) break;

                now = clock.Elapsed.TotalSeconds;
                Render?.Invoke(now - lastRender);
                lastRender = now;
                glfwSwapBuffers(Handle);

                // The 60-a-second pace holds whatever the window's options ask for. Silk.NET
                // instead paces its Update and Render calls by the FramesPerSecond and
                // UpdatesPerSecond options. Here Update and Render each come once per pass and
                // never at separate rates.
                var rest = frameStart + FrameSeconds - clock.Elapsed.TotalSeconds;
                if (rest > 0)
                {
                    glfwWaitEventsTimeout(rest);   // input that arrives meanwhile is delivered now
                    Rethrow();
                }
            }
            Closing?.Invoke();
        }
        finally
        {
            Destroy();
        }
    }

    private bool ShouldClose() => _closeRequested || glfwWindowShouldClose(Handle) != 0;

    private void Create()
    {
        if (Handle != 0) throw new InvalidOperationException("The window is already running.");
        if (glfwInit() == False) throw new InvalidOperationException("GLFW could not start: " + (LastError() ?? "unknown error"));
        glfwDefaultWindowHints();
        glfwWindowHint(Visible, _options.IsVisible ? True : False);
        if (_options.PreferredBitDepth is { } bits)
        {
            glfwWindowHint(RedBits, bits.X);
            glfwWindowHint(GreenBits, bits.Y);
            glfwWindowHint(BlueBits, bits.Z);
            glfwWindowHint(AlphaBits, bits.W);
        }
        if (_options.PreferredStencilBufferBits is { } stencil) glfwWindowHint(StencilBits, stencil);

        var title = Utf8(_options.Title ?? "");
        nint handle;
        fixed (byte* t = title) handle = glfwCreateWindow(_options.Size.X, _options.Size.Y, t, 0, 0);
        if (handle == 0)
        {
            var error = LastError();
            glfwTerminate();
            throw new InvalidOperationException("GLFW could not create the window: " + (error ?? "unknown error"));
        }
        Handle = handle;
        _self = GCHandle.Alloc(this);
        glfwSetWindowUserPointer(handle, GCHandle.ToIntPtr(_self));
        glfwMakeContextCurrent(handle);
        // The swap interval is always 1 here, whereas Silk.NET sets it to 1 or 0 from the window's
        // VSync setting.
        glfwSwapInterval(1);
        _eglContext = glfwGetWindowAttrib(handle, ContextCreationApi) == EglContextApi;
        if (_closeRequested) glfwSetWindowShouldClose(handle, True);

        int w, h;
        glfwGetWindowSize(handle, &w, &h);
        _size = new Vector2D<int>(w, h);
        glfwGetFramebufferSize(handle, &w, &h);
        _framebufferSize = new Vector2D<int>(w, h);

        glfwSetWindowSizeCallback(handle, &OnWindowSize);
        glfwSetFramebufferSizeCallback(handle, &OnFramebufferSize);
        glfwSetCursorPosCallback(handle, &OnCursorPos);
        glfwSetMouseButtonCallback(handle, &OnMouseButton);
        glfwSetScrollCallback(handle, &OnScroll);
        glfwSetKeyCallback(handle, &OnKey);
        glfwSetCharCallback(handle, &OnChar);
    }

    private void Destroy()
    {
        if (Handle == 0) return;
        glfwDestroyWindow(Handle);
        Handle = 0;
        _closeRequested = false;
        _cursors.Clear();   // glfwTerminate destroys the cursors
        glfwTerminate();
        if (_self.IsAllocated) _self.Free();
    }

    /// <summary>The standard GLFW cursor of <paramref name="shape"/>, made once; 0 stands for the default arrow.</summary>
    internal void SetStandardCursor(int shape)
    {
        if (Handle == 0) return;
        if (shape == 0) { glfwSetCursor(Handle, 0); return; }
        if (!_cursors.TryGetValue(shape, out var cursor))
        {
            cursor = glfwCreateStandardCursor(shape);
            if (cursor == 0) return;   // the cursor theme lacks the shape: the current cursor stays
            _cursors[shape] = cursor;
        }
        glfwSetCursor(Handle, cursor);
    }

    internal string ClipboardText
    {
        get
        {
            var text = glfwGetClipboardString(Handle);
            return text == null ? "" : Marshal.PtrToStringUTF8((nint)text) ?? "";
        }
        set
        {
            var bytes = Utf8(value ?? "");
            fixed (byte* p = bytes) glfwSetClipboardString(Handle, p);
        }
    }

    internal bool IsKeyDown(int key) => Handle != 0 && key >= 0 && glfwGetKey(Handle, key) == Press;

    internal Vector2D<double> CursorPosition()
    {
        double x = 0, y = 0;
        if (Handle != 0) glfwGetCursorPos(Handle, &x, &y);
        return new Vector2D<double>(x, y);
    }

    /// <summary>Runs an event handler inside a GLFW callback. An exception may not cross the native frame: the first one is kept
    /// and rethrown by Run once GLFW has returned.</summary>
    private static void Dispatch(nint handle, Action<GlfwWindow> action)
    {
        var pointer = glfwGetWindowUserPointer(handle);
        if (pointer == 0 || GCHandle.FromIntPtr(pointer).Target is not GlfwWindow window) return;
        try { action(window); }
        catch (Exception e) { window._fault ??= ExceptionDispatchInfo.Capture(e); }
    }

    private void Rethrow()
    {
        var fault = _fault;
        _fault = null;
        fault?.Throw();
    }

    [UnmanagedCallersOnly]
    private static void OnWindowSize(nint handle, int width, int height) => Dispatch(handle, w =>
    {
        w._size = new Vector2D<int>(width, height);
        w.Resize?.Invoke(w._size);
    });

    [UnmanagedCallersOnly]
    private static void OnFramebufferSize(nint handle, int width, int height) => Dispatch(handle, w =>
    {
        w._framebufferSize = new Vector2D<int>(width, height);
        w.FramebufferResize?.Invoke(w._framebufferSize);
    });

    [UnmanagedCallersOnly]
    private static void OnCursorPos(nint handle, double x, double y) => Dispatch(handle, w => w.CursorMoved?.Invoke(x, y));

    [UnmanagedCallersOnly]
    private static void OnMouseButton(nint handle, int button, int action, int mods) =>
        Dispatch(handle, w => w.MouseButton?.Invoke(button, action));

    [UnmanagedCallersOnly]
    private static void OnScroll(nint handle, double x, double y) => Dispatch(handle, w => w.Scrolled?.Invoke(x, y));

    [UnmanagedCallersOnly]
    private static void OnKey(nint handle, int key, int scancode, int action, int mods) =>
        Dispatch(handle, w => w.KeyAction?.Invoke(key, scancode, action));

    [UnmanagedCallersOnly]
    private static void OnChar(nint handle, uint codepoint) => Dispatch(handle, w => w.CharTyped?.Invoke(codepoint));
}
