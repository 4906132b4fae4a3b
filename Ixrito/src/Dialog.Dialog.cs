/*
 * A dialog box with a title bar (optional glyph, title and ✕ close button), one hosted content
 * element, and a footer holding right-aligned and left-aligned buttons. SyncChildren rebuilds the
 * child list from ShowClose, Content and both button lists. Layout first re-syncs if the child
 * count no longer matches those settings, then works out the total height, centres the dialog on
 * the scene root and arranges each child. Close asks the Scene to remove the dialog.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

public class Dialog : UiElement
{
    // The title bar's own close button: the ✕ every design dialog draws,
    // one press closes.
    private sealed class TitleCloseButton(Dialog owner) : UiElement
    {
        protected internal override void OnClick()
        {
            owner.Close();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            // The hand cursor is set on every draw rather than once at construction.
            Cursor = CursorType.Hand;
            var color = IsHovered ? theme.Color.Text : theme.Color.TextMuted;
            // Shrinks the 24 px box by 5 px on each side, giving a 14 px glyph.
            IconRenderer.Draw(canvas, IconGlyph.Close, SKRect.Inflate(Bounds, -5, -5), color, strokeWidth: 1.6f);
        }
    }

    private UiElement? _content;
    private readonly TitleCloseButton _close;

    public Dialog()
    {
        _close = new TitleCloseButton(this);
    }

    [Description("Icon drawn before the title — the designs' dialog identity (rocket for create, cloud for platform, …). None hides it.")]
    public IconGlyph TitleGlyph { get; set; }

    [Description("Title text in the dialog's header.")]
    public string Title { get; set; } = "";

    // Design-faithful defaults: 44px title bar, 56px button row.
    public const float DefaultTitleHeight = 44f;
    public const float DefaultButtonRowHeight = 56f;

    /// <summary>
    /// These fall back to 44 and 56 whenever TitleHeight or FooterHeight is null.
    /// </summary>
    private float TitleBar => TitleHeight ?? DefaultTitleHeight;
    private float Footer => FooterHeight ?? DefaultButtonRowHeight;

    [Description("Title-bar close (✕). Every design dialog carries one; Escape and Cancel keep working alongside it.")]
    public bool ShowClose { get; set; } = true;

    [Description("Title bar height in logical pixels; null uses the built-in 44.")]
    public float? TitleHeight { get; set; }

    [Description("Footer (button row) height in logical pixels; null uses the built-in 56.")]
    public float? FooterHeight { get; set; }

    [Description("Dialog width in logical pixels; height sizes to the content.")]
    public float Width { get; set; } = 420f;

    [Description("Body padding in logical pixels; null uses the built-in 16 on every edge.")]
    public float? Padding { get; set; }

    /// <summary>
    /// One value serves as the body padding and as the right inset of the close button and the
    /// outer inset of both button rows.
    /// </summary>
    private float Inset => Padding ?? DefaultPad;

    [Description("The element hosted between the title and the buttons; its Bounds height drives the dialog height.")]
    public UiElement? Content
    {
        get => _content;
        // Setting Content rebuilds the children at once. Later edits to the button lists are
        // picked up by the count check in Layout.
        set { _content = value; SyncChildren(); }
    }

    [Description("Buttons shown right-aligned in the bottom row (last one reads as the primary action).")]
    public List<Button> Buttons { get; } = [];

    [Description("Buttons shown LEFT-aligned in the same bottom row. For an action that must not sit beside the confirm button — a destructive one, or a secondary route out of the dialog.")]
    public List<Button> LeftButtons { get; } = [];

    public const float DefaultPad = 16f;
    public const float DefaultTitleFontSize = 17f;

    public void Close() => Scene?.CloseDialog(this);

    /// <summary>
    /// Child order is: close button, content, left buttons, then right buttons.
    /// </summary>
    private void SyncChildren()
    {
        Children.Clear();
        if (ShowClose)
        {
            Children.Add(_close);
        }

        if (_content != null)
        {
            Children.Add(_content);
        }

        foreach (var button in LeftButtons)
        {
            Children.Add(button);
        }

        foreach (var button in Buttons)
        {
            Children.Add(button);
        }
    }

    public override void Layout()
    {
        // The comparison is by count only: the number of children these settings imply against the
        // number present.
        var expected = (ShowClose ? 1 : 0) + (_content != null ? 1 : 0) + Buttons.Count + LeftButtons.Count;
        if (Children.Count != expected)
        {
            SyncChildren();
        }

        // Content that implements IDialogContent supplies its own PreferredHeight. Other content
        // uses its current Bounds height, and no content counts as 0.
        var contentHeight = _content is IDialogContent autosizing ? autosizing.PreferredHeight : _content?.Bounds.Height ?? 0;
        var hasButtons = Buttons.Count > 0 || LeftButtons.Count > 0;
        // With the defaults and 100 px of content, the total is 44 + 16 + 100 + 56 = 216. Without
        // buttons the footer becomes a second inset: 44 + 16 + 100 + 16 = 176.
        var total = TitleBar + Inset + contentHeight + (hasButtons ? Footer : Inset);

        // Centres on the scene root's bounds; without a root it falls back to the dialog's own
        // current bounds.
        var host = Scene?.Root?.Bounds ?? Bounds;
        Place(SKRect.Create(host.MidX - Width / 2, host.MidY - total / 2, Width, total));

        if (ShowClose)
        {
            // A 24 px box inset from the right. It is centred in the title bar, 10 px down for the
            // default 44.
            _close.ArrangeExact(SKRect.Create(
                Bounds.Right - Inset - 24f,
                Bounds.Top + (TitleBar - 24) / 2,
                24f,
                24f));
        }

        if (_content != null)
        {
            _content.ArrangeExact(SKRect.Create(
                Bounds.Left + Inset,
                Bounds.Top + TitleBar + Inset,
                Width - Inset * 2,
                contentHeight));
        }

        var right = Bounds.Right - Inset;
        // The explicit type argument selects LINQ's Enumerable.Reverse, which does not change the
        // list, instead of the in-place List.Reverse. Walking right to left puts the last button
        // at the right edge.
        foreach (var button in Buttons.Reverse<Button>())
        {
            // An existing Bounds size is kept. Otherwise the width is the measured width with a 90
            // px minimum, and the height is 34, which sits (56 − 34) / 2 = 11 px into the default
            // footer.
            var bw = button.Bounds.Width > 0 ? button.Bounds.Width : MathF.Max(90, button.MeasuredWidth);
            var bh = button.Bounds.Height > 0 ? button.Bounds.Height : 34f;
            right -= bw;
            button.ArrangeExact(SKRect.Create(
                right,
                Bounds.Bottom - Footer + (Footer - bh) / 2,
                bw,
                bh));
            right -= 10f; // gap between buttons
        }

        var left = Bounds.Left + Inset;
        // Left buttons go in list order from the left inset, with the same 10 px gap.
        foreach (var button in LeftButtons)
        {
            var bw = button.Bounds.Width > 0 ? button.Bounds.Width : MathF.Max(90, button.MeasuredWidth);
            var bh = button.Bounds.Height > 0 ? button.Bounds.Height : 34f;
            button.ArrangeExact(SKRect.Create(
                left,
                Bounds.Bottom - Footer + (Footer - bh) / 2,
                bw,
                bh));
            left += bw + 10f;
        }

        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        var radius = theme.CornerRadius.Large;
        // The shadow is drawn first so the surface fill covers it.
        Elevation.DrawShadow(canvas, Bounds, radius, theme.Shadow.Dialog);

        using var fill = new SKPaint { Color = theme.Color.Surface, IsAntialias = true };
        canvas.DrawRoundRect(Bounds, radius, radius, fill);

        fill.Style = SKPaintStyle.Stroke;
        fill.StrokeWidth = 1f;
        fill.Color = theme.Color.Border;
        canvas.DrawRoundRect(Bounds, radius, radius, fill);

        var titleX = Bounds.Left + Inset;
        // An 18 px glyph; the title then moves 28 px right, leaving a 10 px gap.
        if (TitleGlyph != IconGlyph.None)
        {
            IconRenderer.Draw(
                canvas,
                TitleGlyph,
                SKRect.Create(titleX, Bounds.Top + (TitleBar - 18) / 2, 18, 18),
                theme.Color.Accent,
                strokeWidth: 1.6f);
            titleX += 28f;
        }

        using var font = theme.Typography.BoldFont(DefaultTitleFontSize);
        using var paint = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
        var baseline = Bounds.Top + TitleBar / 2 - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
        canvas.DrawText(Title, titleX, baseline, SKTextAlign.Left, font, paint);

        using var divider = new SKPaint
        {
            Color = theme.Color.Border,
            StrokeWidth = 1f,
        };
        // A full-width divider along the bottom edge of the title bar.
        canvas.DrawLine(Bounds.Left, Bounds.Top + TitleBar, Bounds.Right, Bounds.Top + TitleBar, divider);
    }
}
