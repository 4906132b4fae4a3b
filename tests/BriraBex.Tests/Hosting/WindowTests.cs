/*
 * Opens a real window through IxritoHost on a thread of its own and waits for its first layout. It
 * then has xdotool click the button's centre, and the button's handler closes the window, which
 * lets the host loop return.
 */
using System.Diagnostics;
using Ixrito;
using Ixrito.Hosting;
using SkiaSharp;

namespace BriraBex.Tests.Hosting;

/// <summary>Opens a real window (under Xvfb in CI) and clicks it through the X server, so the click goes GLFW → window stand-in → host → scene.</summary>
public sealed class WindowTests
{
    /// <summary>
    /// Runs xdotool with the given arguments and waits for it to exit.
    /// </summary>
    private static void Xdotool(string args)
    {
        using var process = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        process.WaitForExit();
    }

    [Fact]
    public void Window_draws_a_scene_and_a_click_on_its_button_closes_it()
    {
        var close = new Button { Text = "Close" };
        close.Bounds = new SKRect(0, 0, 200, 36);
        var root = new StackPanel { Padding = 20 };
        root.Children.Add(close);
        var scene = new UiScene { Root = root };
        IIxritoHostWindow? host = null;
        var drawn = new ManualResetEventSlim();
        var clicked = false;
        close.Clicked += () => { clicked = true; host!.Close(); };
        // Run blocks until the window closes, so it runs on another thread, and any exception is
        // kept for the assertion below.
        Exception? failed = null;
        var loop = new Thread(() =>
        {
            try
            {
                IxritoHost.Run(scene, new IxritoHostOptions
                {
                    Title = "window-test", Width = 400, Height = 240,
                    Ready = h => host = h,
                    Resized = (w, h) => { root.Bounds = new SKRect(0, 0, w, h); drawn.Set(); },
                });
            }
            catch (Exception e) { failed = e; }
        });
        loop.Start();

        Assert.True(drawn.Wait(TimeSpan.FromSeconds(30)), "the window never laid out its scene");
        Thread.Sleep(1000);
        // The bounds are read after the window has laid the scene out, so the centre takes the
        // panel's padding into account.
        var (x, y) = ((int)close.Bounds.MidX, (int)close.Bounds.MidY);
        // --sync waits for the window titled window-test; the coordinates are relative to that
        // window, and click 1 is the left button.
        Xdotool($"search --sync --name window-test mousemove --window %1 {x} {y} sleep 0.3 click 1");

        Assert.True(loop.Join(TimeSpan.FromSeconds(30)), "the window did not close");
        Assert.Null(failed);
        Assert.True(clicked);
    }
}
