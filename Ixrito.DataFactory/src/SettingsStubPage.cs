using System;
using SkiaSharp;

namespace Ixrito.DataFactory;

/// <summary>
/// The screen behind the rail's Settings item — a header and the note, and nothing else.
///
/// <para>A page that is not built has to be one <i>by construction</i>: it holds no
/// control that lets it do nothing. That is why this holds no button at all — not a
/// Cancel that does not cancel.</para>
/// </summary>
public sealed class SettingsStubPage : Panel
{
    /// <summary>
    /// Public so callers can compare against the exact sentence shown.
    /// </summary>
    public const string Note = "Settings is not built yet.";

    private readonly TextBlock _title = new TextBlock { FontSize = 17f, Text = "Settings" };
    private readonly TextBlock _note = new TextBlock { FontSize = 12.5f, Text = Note };
    private readonly TextBlock _detail = new TextBlock
    {
        FontSize = 12.5f,
        Text = "Nothing here is saved or read. Container, concurrency and timeout are per-pipeline and live in the Pipelines detail pane.",
    };

    private const float Pad = 24f;

    public SettingsStubPage()
    {
        Children.Add(_title);
        Children.Add(_note);
        Children.Add(_detail);
    }

    public override void Layout()
    {
        var x = Bounds.Left + Pad;
        // Clamped at zero so a window narrower than both pads never gives a negative width.
        var w = Math.Max(0f, Bounds.Width - (Pad * 2));
        var y = Bounds.Top + Pad;
        // Each step is the row height plus spacing: a 24pt title then 12pt gap (36), a 20pt note
        // then 6pt gap (26).
        _title.Arrange(SKRect.Create(x, y, w, 24)); y += 36;
        _note.Arrange(SKRect.Create(x, y, w, 20)); y += 26;
        _detail.Arrange(SKRect.Create(x, y, w, 40));
        base.Layout();
    }
}
