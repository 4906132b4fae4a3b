using System;
using SkiaSharp;

namespace Ixrito.DataFactory.Shared;

/// <summary>
/// A page that is not built yet, stating that plainly and asking for nothing.
///
/// <para>A page that is not built has to be one <i>by construction</i>: it holds no
/// control that lets it do nothing.</para>
/// </summary>
public sealed class StubPage : Panel
{
    private readonly TextBlock _title = new TextBlock { FontSize = 17f };
    private readonly TextBlock _note = new TextBlock { FontSize = 12.5f };
    private readonly TextBlock _detail = new TextBlock { FontSize = 12.5f };

    /// <summary>What appears above the explanation — the screen's name or what it is.</summary>
    public string Screen { get; }

    /// <summary>The sentence that says it is not built.</summary>
    public string Note => _note.Text;

    private const float Pad = 24f;

    public StubPage(string screen, string whatItWillDo, string? whereThingsAreMeanwhile = null)
    {
        Screen = screen;
        _title.Text = screen;
        _note.Text = screen + " is not built yet.";
        // Two spaces separate the two sentences. Without the second argument only the first is
        // shown.
        _detail.Text = whereThingsAreMeanwhile is null ? whatItWillDo : whatItWillDo + "  " + whereThingsAreMeanwhile;
        Children.Add(_title);
        Children.Add(_note);
        Children.Add(_detail);
    }

    public override void Layout()
    {
        var x = Bounds.Left + Pad;
        // Clamped at zero so very narrow bounds give an empty width, not a negative one.
        var w = Math.Max(0f, Bounds.Width - (Pad * 2));
        var y = Bounds.Top + Pad;
        _title.Arrange(SKRect.Create(x, y, w, 24)); y += 36;
        _note.Arrange(SKRect.Create(x, y, w, 20)); y += 26;
        // The detail line gets 44pt, 4pt taller than in SettingsStubPage.
        _detail.Arrange(SKRect.Create(x, y, w, 44));
        base.Layout();
    }
}
