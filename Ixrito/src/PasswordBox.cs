using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

// A TextBox that masks its text with MaskCharacter and reserves room at the
// right for a 16 px eye toggle (TextMuted; Accent while revealed). The eye
// zone runs from Bounds.Right - 32 to Bounds.Right: pressing there
// (OnPointerDown saves the zone flag) toggles IsRevealed on OnClick instead of
// placing the caret. Masking is presentation-only; Text is always the truth.
public class PasswordBox : TextBox
{
    private const float GlyphSize = 16f;

    private bool _pressOnReveal;

    [Description("Shows the real text while true (the eye toggle flips this).")]
    public bool IsRevealed { get; set; }

    [Description("Character drawn per input character while masked.")]
    public char MaskCharacter { get; set; } = '●';

    /// <summary>
    /// One mask character per char of Text, so surrogate pairs show as two.
    /// </summary>
    protected override string DisplayText => IsRevealed ? Text : new string(MaskCharacter, Text.Length);

    // The masked Text must never reach the clipboard: Ctrl+C / Ctrl+X bail out
    // while masked. Revealed, the real text is shown and copying is allowed.
    protected internal override bool OnKeyDown(KeyEvent e)
    {
        // Returning true marks the key handled so the base TextBox never copies or cuts the masked
        // text.
        if (!IsRevealed && e.IsShortcut && e.Key is Key.C or Key.X)
        {
            return true;
        }
        return base.OnKeyDown(e);
    }

    // Keep the text clear of the eye toggle on the right.
    protected override float PaddingRight => 34;

    /// <summary>
    /// The 32 px press zone is wider than the 16 px glyph drawn from Right - 28, making the toggle
    /// easier to hit.
    /// </summary>
    private float RevealZoneLeft => Bounds.Right - 32;

    protected internal override void OnPointerDown(PointerEvent e)
    {
        // Decided at press time; OnClick uses this flag instead of the release position.
        _pressOnReveal = e.Position.X >= RevealZoneLeft;
        if (_pressOnReveal)
        {
            // A press on the eye skips the base handler so the caret does not move.
            return;
        }
        base.OnPointerDown(e);
    }

    protected internal override void OnClick()
    {
        if (_pressOnReveal)
        {
            IsRevealed = !IsRevealed;
            // Cleared so a later click without a fresh press on the zone does not toggle again.
            _pressOnReveal = false;
        }
        base.OnClick();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        // Drawn after the base so the eye sits above the field's own painting.
        base.OnDraw(canvas);

        ThemeData theme = Theme.Current;
        var rect = SKRect.Create(Bounds.Right - 28, Bounds.MidY - GlyphSize / 2f, GlyphSize, GlyphSize);
        IconRenderer.Draw(canvas, IconGlyph.Eye, rect,
            IsRevealed ? theme.Color.Accent : theme.Color.TextMuted, strokeWidth: 1.5f);
    }
}
