using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Silk.NET.Input;
using Silk.NET.Windowing;
using SkiaSharp;

namespace Ixrito.Hosting;

/// <summary>Options for hosting Ixrito in a Silk window.</summary>
public sealed class IxritoHostOptions
{
    /// <summary>Window title.</summary>
    [Description("Window title.")]
    public string Title { get; set; } = "Ixrito App";
    /// <summary>Initial logical window size.</summary>
    [Description("Initial logical window size.")]
    public int Width { get; set; } = 1100;
    /// <summary>Initial logical window size.</summary>
    [Description("Initial logical window size.")]
    public int Height { get; set; } = 720;
    /// <summary>Called every frame with the current logical size — size your root here (e.g. app.SetSize).</summary>
    [Description("Called every frame with the current logical size — size your root here (e.g. app.SetSize).")]
    public Action<float, float>? Resized { get; set; }
    /// <summary>Called once after the window and input exist; receives the host window (e.g. to wire CloseRequested → Close).</summary>
    [Description("Called once after the window and input exist; receives the host window (e.g. to wire CloseRequested → Close).")]
    public Action<IIxritoHostWindow>? Ready { get; set; }
    /// <summary>When set, the window can never be resized to smaller than (width, height): any resize below the floor is grown to it.</summary>
    public (int Width, int Height)? MinimumSize { get; set; }

    /// <summary>Hands each distinct per-frame fault to this sink instead of standard error (<see cref="FrameGuard"/>).</summary>
    public Action<Exception>? RenderFault { get; set; }
}

/// <summary>Hosts <see cref="UiScene"/> in a Silk.NET + Skia GPU window: GL surface, input wiring, hit-testing events, hover.</summary>
public static class IxritoHost
{
    /// <summary>
    /// Internal format handed to Skia for the default framebuffer; it must agree with the 8-bit
    /// RGBA depth requested when the window is created.
    /// </summary>
    private const int GlRgba8 = 0x8058; // GL_RGBA8

    /// <summary>
    /// Throws when the scene's <see cref="FrameDispatcher"/> is owned by a thread other than the calling one: the thread that
    /// builds the scene and registers the dispatcher must be the one that opens the window. Passes when the scene has no dispatcher.
    /// </summary>
    public static void EnsureDispatcherOwnedByThisThread(UiScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        var dispatcher = scene.Dispatcher;
        if (dispatcher is null || dispatcher.OnOwnerThread)
        {
            return;
        }
        throw new InvalidOperationException(
            "The scene's FrameDispatcher is owned by another thread, but this thread would render it. The thread that builds " +
            "the scene and registers the dispatcher must be the one that opens the window: start the host with " +
            "IxritoHost.Run(async () => { …; return scene; }, options), and never await between building the scene and " +
            "IxritoHost.Run (AB#3246).");
    }

    /// <summary>
    /// Awaits the scene's startup through <see cref="HostThread"/>, then opens the host window with the scene it returns — the supported
    /// entrypoint for asynchronous scene construction.
    /// </summary>
    public static void Run(Func<Task<UiScene>> startup, IxritoHostOptions? options = null)
    {
        // HostThread.Run awaits startup on the calling thread, so the dispatcher that startup
        // registers belongs to the thread that then opens the window.
        Run(HostThread.Run(startup), options);
    }

    public static void Run(UiScene scene, IxritoHostOptions? options = null)
    {
        // Checked before any window exists, so a dispatcher owned by the wrong thread fails here
        // and not mid-frame.
        EnsureDispatcherOwnedByThisThread(scene);
        options ??= new IxritoHostOptions();
        var window = Window.Create(WindowOptions.Default with
        {
            Size = new Silk.NET.Maths.Vector2D<int>(options.Width, options.Height),
            Title = options.Title,
            PreferredStencilBufferBits = 8,
            PreferredBitDepth = new Silk.NET.Maths.Vector4D<int>(8, 8, 8, 8),
            IsVisible = false,   // hidden until first content lands — auto-show at ~500ms keeps the splash path
        });

        GRContext? grContext = null;
        GRBackendRenderTarget? renderTarget = null;
        SKSurface? surface = null;

        void Configure()
        {
            // Old surface goes before its render target, because the surface draws into that
            // target.
            surface?.Dispose();
            renderTarget?.Dispose();
            var size = window.FramebufferSize;
            // The sample count is 0 and the stencil is 8 bits, matching
            // PreferredStencilBufferBits. Framebuffer 0 is the window's default framebuffer.
            renderTarget = new GRBackendRenderTarget(size.X, size.Y, 0, 8,
                new GRGlFramebufferInfo(0, GlRgba8));
            // Bottom-left origin matches GL's framebuffer orientation, so Skia flips the content
            // and it is not drawn upside down.
            surface = SKSurface.Create(grContext!, renderTarget, GRSurfaceOrigin.BottomLeft, SKColorType.Rgba8888);
        }

        window.Load += () =>
        {
            // Skia resolves GL entry points through the window's context; a name that cannot be
            // resolved yields 0.
            var gl = GRGlInterface.Create(name => window.GLContext!.TryGetProcAddress(name, out var p) ? p : 0);
            grContext = GRContext.CreateGl(gl);
            Configure();

            // ---- Input wiring + hit-testing events ----
            var input = window.CreateInput();
            foreach (var mouse in input.Mice)
            {
                mouse.MouseMove += (m, pos) => scene.PointerMove(new SKPoint(pos.X, pos.Y));
                // Button and modifiers are read from the mouse's current position and the first
                // keyboard at the moment of the event, not from the move stream.
                mouse.MouseDown += (m, btn) => scene.PointerDown(new PointerEvent(new SKPoint(m.Position.X, m.Position.Y),
                    ToButton(btn), GetModifiers(input)));
                mouse.MouseUp += (m, btn) => scene.PointerUp(new PointerEvent(new SKPoint(m.Position.X, m.Position.Y),
                    ToButton(btn), GetModifiers(input)));
                // Vertical wheel is passed first, then horizontal.
                mouse.Scroll += (m, wheel) => scene.PointerScroll(new SKPoint(m.Position.X, m.Position.Y),
                    wheel.Y, wheel.X, GetModifiers(input));
            }
            foreach (var kb in input.Keyboards)
            {
                kb.KeyDown += (k, key, _) =>
                {
                    var mapped = MapKey(key);
                    // Keys outside MapKey's table never reach the scene as KeyDown, but KeyUp
                    // still forwards them as Key.Unknown.
                    if (mapped != Key.Unknown) scene.KeyDown(new KeyEvent(mapped, GetModifiers(k)));
                };
                kb.KeyUp += (k, key, _) => scene.KeyUp(MapKey(key));
                kb.KeyChar += (k, c) => scene.TextInput(c);
            }
            // Only the first keyboard and first mouse back the clipboard and cursor; other devices
            // still deliver input.
            if (input.Keyboards.Count > 0) scene.Clipboard = new SilkClipboard(input.Keyboards[0]);
            if (input.Mice.Count > 0) scene.CursorService = new SilkCursorService(input.Mice[0]);
            // ??= keeps a dialog service that the scene already has.
            scene.FileDialogs ??= new ShellFileDialogService();
            // Ready runs last, after input and services exist, so the callback sees a fully wired
            // scene.
            options.Ready?.Invoke(new HostWindow(window));
        };

        // Minimum window size: any resize below the floor is grown back to it.
        if (options.MinimumSize is (int minW, int minH))
        {
            // Setting Size inside Resize raises Resize again. That second pass is already at or
            // above the floor, so it changes nothing and the loop ends.
            window.Resize += size =>
            {
                var w = Math.Max(size.X, minW);
                var h = Math.Max(size.Y, minH);
                if (w != size.X || h != size.Y)
                {
                    window.Size = new Silk.NET.Maths.Vector2D<int>(w, h);
                }
            };
        }

        window.FramebufferResize += size =>
        {
            // Load may not have run yet, and Configure needs the GR context; a framebuffer resize
            // before Load is ignored.
            if (grContext is not null) Configure();    // surface tracks framebuffer pixels (Retina ≠ window size)
        };
        var shown = false;
        double hiddenTime = 0;
        window.Update += delta => // auto-show after ~500ms even when no frame has been drawn
        {
            if (shown) return;
            hiddenTime += delta;
            // Delta is in seconds, so the window appears after just over half a second of updates
            // even if Render never draws.
            if (hiddenTime > 0.5) { window.IsVisible = true; shown = true; }
        };
        // Every scene render is contained: a fault loses the frame, not the loop. An out-of-memory is the process and not the
        // frame, and is not caught.
        var frames = new FrameGuard(options.RenderFault);
        window.Render += delta =>
        {
            // Frames before Load has built the surface are skipped.
            if (surface is null || grContext is null) return;
            // Reset Skia's cached GL state before drawing.
            grContext.ResetContext();
            var canvas = surface.Canvas;
            // Clear to the active theme's window background.
            canvas.Clear(Theme.Current.Color.AppBackground);
            // Scale framebuffer pixels into logical units: coordinates everywhere (controls, hit-tests) stay in window points.
            canvas.Save();
            // Example: a 2200-pixel framebuffer on an 1100-point window gives a scale of 2, so one
            // logical unit covers two pixels.
            float dpi = (float)window.FramebufferSize.X / window.Size.X;
            canvas.Scale(dpi);
            // Logical size, matching the layout coordinates above.
            options.Resized?.Invoke(window.Size.X, window.Size.Y);
            // A fault has already restored the canvas to the depth it had on entry, after the Save
            // above. This Restore therefore still pairs with that Save.
            frames.Render(scene, canvas, (float)delta);
            canvas.Restore();
            canvas.Flush();
            // Explicit GPU flush.
            grContext.Flush();
            if (!shown) { window.IsVisible = true; shown = true; }   // show once the first frame is drawn
        };
        window.Closing += () =>
        {
            // Disposed in the reverse order of creation, since the surface and target depend on
            // the GR context.
            surface?.Dispose(); renderTarget?.Dispose(); grContext?.Dispose();
        };
        // The frame thread runs input handlers outside any drain, where an await would otherwise resume on the pool and touch the tree
        // mid-frame: its context hands each continuation to the scene's dispatcher, which the next frame drains.
        SynchronizationContext.SetSynchronizationContext(new FrameContext(scene));
        window.Run();
    }

    private sealed class HostWindow(IWindow window) : IIxritoHostWindow
    {
        public void Close() => window.Close();
    }

    /// <summary>
    /// The frame thread's context while the window runs. It posts to the dispatcher the scene has at the time (the app swaps it on
    /// open and close), and, with none, to the pool as before.
    /// </summary>
    private sealed class FrameContext(UiScene scene) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            if (scene.Dispatcher is { } dispatcher) dispatcher.Post(d, state);
            else base.Post(d, state);
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>
    /// Any button other than right or middle is reported as left.
    /// </summary>
    private static PointerButton ToButton(Silk.NET.Input.MouseButton button) => button switch
    {
        Silk.NET.Input.MouseButton.Left => PointerButton.Left,
        Silk.NET.Input.MouseButton.Right => PointerButton.Right,
        Silk.NET.Input.MouseButton.Middle => PointerButton.Middle,
        _ => PointerButton.Left,
    };

    /// <summary>Maps the subset of Silk keys hit-testing/typing cares about. Letters are the physical letter keys (no synthetic shift).</summary>
    private static Key MapKey(Silk.NET.Input.Key key) => key switch
    {
        Silk.NET.Input.Key.Left => Key.Left,
        Silk.NET.Input.Key.Right => Key.Right,
        Silk.NET.Input.Key.Up => Key.Up,
        Silk.NET.Input.Key.Down => Key.Down,
        Silk.NET.Input.Key.Home => Key.Home,
        Silk.NET.Input.Key.End => Key.End,
        Silk.NET.Input.Key.Backspace => Key.Backspace,
        Silk.NET.Input.Key.Delete => Key.Delete,
        Silk.NET.Input.Key.Enter or Silk.NET.Input.Key.KeypadEnter => Key.Return,
        Silk.NET.Input.Key.Escape => Key.Escape,
        Silk.NET.Input.Key.Tab => Key.Tab,
        Silk.NET.Input.Key.Space => Key.Space,
        Silk.NET.Input.Key.A => Key.A,
        Silk.NET.Input.Key.B => Key.B,
        Silk.NET.Input.Key.C => Key.C,
        Silk.NET.Input.Key.D => Key.D,
        Silk.NET.Input.Key.E => Key.E,
        Silk.NET.Input.Key.F => Key.F,
        Silk.NET.Input.Key.G => Key.G,
        Silk.NET.Input.Key.H => Key.H,
        Silk.NET.Input.Key.I => Key.I,
        Silk.NET.Input.Key.J => Key.J,
        Silk.NET.Input.Key.K => Key.K,
        Silk.NET.Input.Key.L => Key.L,
        Silk.NET.Input.Key.M => Key.M,
        Silk.NET.Input.Key.N => Key.N,
        Silk.NET.Input.Key.O => Key.O,
        Silk.NET.Input.Key.P => Key.P,
        Silk.NET.Input.Key.Q => Key.Q,
        Silk.NET.Input.Key.R => Key.R,
        Silk.NET.Input.Key.S => Key.S,
        Silk.NET.Input.Key.T => Key.T,
        Silk.NET.Input.Key.U => Key.U,
        Silk.NET.Input.Key.V => Key.V,
        Silk.NET.Input.Key.W => Key.W,
        Silk.NET.Input.Key.X => Key.X,
        Silk.NET.Input.Key.Y => Key.Y,
        Silk.NET.Input.Key.Z => Key.Z,
        Silk.NET.Input.Key.Number0 => Key.Digit0,
        Silk.NET.Input.Key.Number1 => Key.Digit1,
        Silk.NET.Input.Key.Number2 => Key.Digit2,
        Silk.NET.Input.Key.Number3 => Key.Digit3,
        Silk.NET.Input.Key.Number4 => Key.Digit4,
        Silk.NET.Input.Key.Number5 => Key.Digit5,
        Silk.NET.Input.Key.Number6 => Key.Digit6,
        Silk.NET.Input.Key.Number7 => Key.Digit7,
        Silk.NET.Input.Key.Number8 => Key.Digit8,
        Silk.NET.Input.Key.Number9 => Key.Digit9,
        Silk.NET.Input.Key.F1 => Key.F1,
        Silk.NET.Input.Key.F2 => Key.F2,
        Silk.NET.Input.Key.F3 => Key.F3,
        Silk.NET.Input.Key.F4 => Key.F4,
        Silk.NET.Input.Key.F5 => Key.F5,
        Silk.NET.Input.Key.F6 => Key.F6,
        Silk.NET.Input.Key.F7 => Key.F7,
        Silk.NET.Input.Key.F8 => Key.F8,
        Silk.NET.Input.Key.F9 => Key.F9,
        Silk.NET.Input.Key.F10 => Key.F10,
        Silk.NET.Input.Key.F11 => Key.F11,
        Silk.NET.Input.Key.F12 => Key.F12,
        Silk.NET.Input.Key.Comma => Key.Comma,
        Silk.NET.Input.Key.Period => Key.Period,
        Silk.NET.Input.Key.Slash => Key.Slash,
        Silk.NET.Input.Key.Semicolon => Key.Semicolon,
        Silk.NET.Input.Key.Apostrophe => Key.Apostrophe,
        Silk.NET.Input.Key.LeftBracket => Key.LeftBracket,
        Silk.NET.Input.Key.RightBracket => Key.RightBracket,
        Silk.NET.Input.Key.BackSlash => Key.Backslash,
        Silk.NET.Input.Key.Minus => Key.Minus,
        Silk.NET.Input.Key.Equal => Key.Equal,
        Silk.NET.Input.Key.GraveAccent => Key.Grave,
        _ => Key.Unknown,
    };

    /// <summary>
    /// Pointer events take their modifiers from the first keyboard; with no keyboard there are
    /// none.
    /// </summary>
    private static KeyModifiers GetModifiers(IInputContext input) =>
        input.Keyboards.Count > 0 ? GetModifiers(input.Keyboards[0]) : KeyModifiers.None;

    private static KeyModifiers GetModifiers(IKeyboard keyboard)
    {
        var modifiers = KeyModifiers.None;
        if (keyboard.IsKeyPressed(Silk.NET.Input.Key.ControlLeft) || keyboard.IsKeyPressed(Silk.NET.Input.Key.ControlRight)) modifiers |= KeyModifiers.Control;
        if (keyboard.IsKeyPressed(Silk.NET.Input.Key.ShiftLeft) || keyboard.IsKeyPressed(Silk.NET.Input.Key.ShiftRight)) modifiers |= KeyModifiers.Shift;
        if (keyboard.IsKeyPressed(Silk.NET.Input.Key.AltLeft) || keyboard.IsKeyPressed(Silk.NET.Input.Key.AltRight)) modifiers |= KeyModifiers.Alt;
        if (keyboard.IsKeyPressed(Silk.NET.Input.Key.SuperLeft) || keyboard.IsKeyPressed(Silk.NET.Input.Key.SuperRight)) modifiers |= KeyModifiers.Meta;
        return modifiers;
    }
}

/// <summary>Exposes Silk.NET's keyboard clipboard as the Ixrito clipboard.</summary>
internal sealed class SilkClipboard(IKeyboard keyboard) : IClipboard
{
    public string GetText() => keyboard.ClipboardText;
    /// <summary>
    /// A null text clears the clipboard as an empty string.
    /// </summary>
    public void SetText(string text) => keyboard.ClipboardText = text ?? "";
}

/// <summary>Exposes Silk.NET's standard cursor shapes as the Ixrito cursor interface.</summary>
internal sealed class SilkCursorService(IMouse mouse) : ICursorService
{
    public void SetCursor(CursorType cursor)
    {
        // The cursor type is switched to Standard first, so the standard shape takes effect.
        mouse.Cursor.Type = Silk.NET.Input.CursorType.Standard;
        mouse.Cursor.StandardCursor = cursor switch
        {
            CursorType.Pointer => StandardCursor.Hand,
            CursorType.Text => StandardCursor.IBeam,
            CursorType.ResizeEw => StandardCursor.HResize,
            CursorType.ResizeNs => StandardCursor.VResize,
            CursorType.Crosshair => StandardCursor.Crosshair,
            _ => StandardCursor.Default,
        };
    }
}
