using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Ixrito.Hosting;

/// <summary>
/// Keeps one failing scene from taking the window down. The canvas's save depth is captured on entry and the scene is drawn;
/// when it throws, the canvas is restored to that depth and the exception is handed to a sink, so the frame is lost and the loop keeps
/// going. Each distinct fault is reported once; repeats are counted in <see cref="Suppressed"/>.
/// </summary>
public sealed class FrameGuard
{
    /// <summary>
    /// The sink runs only for the first occurrence of each fault key; Report swallows anything it
    /// throws.
    /// </summary>
    private readonly Action<Exception> _sink;
    /// <summary>
    /// Ordinal comparison: keys are built from type, message and method names, so culture rules
    /// must not merge two distinct faults.
    /// </summary>
    private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);

    public FrameGuard(Action<Exception>? sink = null)
    {
        _sink = sink ?? (e => Console.Error.WriteLine($"[Ixrito] render fault: {e}"));
    }

    /// <summary>Faults swallowed because an identical one was already reported.</summary>
    public int Suppressed { get; private set; }

    /// <summary>
    /// True when the frame rendered. False when it threw; the canvas is back to its depth on entry, so the caller can go on.
    /// An OutOfMemoryException is not caught: that is the process, not the frame.
    /// </summary>
    public bool Render(UiScene scene, SKCanvas canvas, float deltaSeconds)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(canvas);

        // Captured on entry, so a fault has something to restore to.
        int depth = canvas.SaveCount;
        try
        {
            // Success is reported only if the whole scene render returned; a partial draw still
            // counts as a lost frame.
            scene.Render(canvas, deltaSeconds);
            return true;
        }
        catch (Exception crash) when (crash is not OutOfMemoryException)
        {
            // A fault can leave saves behind it, and the next frame would begin past them.
            canvas.RestoreToCount(depth);
            Report(crash);
            return false;
        }
    }

    private void Report(Exception e)
    {
        // The key is type, message and throwing method. Two faults that differ only in stack depth
        // or inner exception count as one, and a message that embeds changing data counts as new
        // every time.
        string key = $"{e.GetType().FullName}|{e.Message}|{e.TargetSite?.DeclaringType?.FullName}.{e.TargetSite?.Name}";
        // HashSet.Add returns false on a duplicate, so a fault that repeats every frame reaches
        // the sink once and then only bumps Suppressed.
        if (!_seen.Add(key))
        {
            Suppressed++;
            return;
        }
        try
        {
            _sink(e);
        }
        catch
        {
            // The sink is operator-supplied and must never be the thing that ends the host.
        }
    }
}
