/*
 * Test helpers that render a UiScene onto an off-screen Skia surface and fake a full pointer
 * click, either at a point or at an element's centre.
 */
using Ixrito;
using SkiaSharp;

namespace BriraBex.Tests;

/// <summary>Draws a scene off screen and feeds it pointer input, as the window host does.</summary>
internal static class SceneDriver
{
    public static void Render(UiScene scene, int width = 800, int height = 600, int passes = 2)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        // The first pass gets 0.016 as its second argument and each later pass gets 1.
        for (var i = 0; i < passes; i++) scene.Render(surface.Canvas, i == 0 ? 0.016f : 1f);
    }

    public static void Click(UiScene scene, float x, float y, PointerButton button = PointerButton.Left)
    {
        // The move comes before the press, so the scene has the pointer over the point when the
        // button goes down.
        scene.PointerMove(new SKPoint(x, y));
        scene.PointerDown(new PointerEvent(new SKPoint(x, y), button));
        scene.PointerUp(new PointerEvent(new SKPoint(x, y), button));
    }

    public static void Click(UiScene scene, UiElement element) => Click(scene, element.Bounds.MidX, element.Bounds.MidY);
}
