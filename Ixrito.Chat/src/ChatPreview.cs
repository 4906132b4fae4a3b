/*
 * Lays out a chat preview: a user question in a tinted bubble, a markdown reply, and a muted tool
 * line, stacked top to bottom. Setting Density copies its spacing values into the markdown view,
 * and setting FontScale rescales the base font sizes. Both setters then re-run Layout. Layout
 * reads the current theme each time, sizes the bubble to the question text, and places the reply
 * and tool line below it, each separated by the density's message spacing.
 */
using SkiaSharp;
using Ixrito;
using Ixrito.Markup;

namespace Ixrito.Chat;

/// <summary>Two messages with the density knobs exposed — one user, one assistant with markdown.</summary>
public class ChatPreview : Panel
{
    // A dense mixed list: short lead, then markdown with a numbered list, a ixrito:// link and bullets.
    private const string Sample =
        "Two ways, depending on where you are:\n\n" +
        "1. On the canvas — click below the last row strip.\n" +
        "2. In the inspector — Add row on the track card.\n\n" +
        "Both call [InsertRow](ixrito://insert-row), which also repairs:\n\n" +
        "- child GridRow references\n" +
        "- row spans crossing the insert point";

    private readonly TextBlock _question;
    private readonly Panel _bubble;
    private readonly MarkdownView _reply;
    private readonly TextBlock _toolLine;

    /// <summary>
    /// Only the Density setter copies spacing into _reply, so until it is set this value feeds
    /// nothing but MessageSpacing in Layout.
    /// </summary>
    private ChatDensity _density = ChatDensity.Comfortable;
    private float _fontScale = 1f;

    public ChatPreview()
    {
        _question = new TextBlock { Text = "How do I add a grid row?", FontSize = 13 };
        _bubble = new Panel { CornerRadius = 10 };
        _bubble.Children.Add(_question);

        _reply = new MarkdownView { Markdown = Sample, FontSize = 13 };

        _toolLine = new TextBlock { Text = "· read_file — src/Ixrito/Grid.cs", FontSize = 11 };

        Children.Add(_bubble);
        Children.Add(_reply);
        Children.Add(_toolLine);
    }

    /// <summary>Offered density — re-pushes into the markdown block so the sliders are live.</summary>
    public ChatDensity Density
    {
        get => _density;
        set
        {
            _density = value;
            _reply.LineHeight = value.LineHeight;
            _reply.ParagraphSpacing = value.ParagraphSpacing;
            _reply.ListItemSpacing = value.ListItemSpacing;
            Layout();
        }
    }

    /// <summary>Scales the 13/11 base font sizes.</summary>
    public float FontScale
    {
        get => _fontScale;
        set
        {
            _fontScale = value;
            // Sizes come from the fixed bases rather than the current size, so repeated sets don't
            // compound: setting 1.5 and then 2 gives 26, not 39.
            _question.FontSize = 13 * value;
            _reply.FontSize = 13 * value;
            _toolLine.FontSize = 11 * value;
            Layout();
        }
    }

    /// <summary>
    /// Height from the panel top to the tool line's bottom, plus a 14 px bottom margin.
    /// </summary>
    public float ContentHeightForTest => _toolLine.Bounds.Bottom - Bounds.Top + 14;
    public SKRect ReplyBoundsForTest => _reply.Bounds;
    public SKRect BubbleBoundsForTest => _bubble.Bounds;

    protected override SKColor ResolveBackground(ThemeData theme) => theme.Color.AppBackground;

    public override void Layout()
    {
        var theme = Theme.Current;

        // Colors are re-read on every layout, so a theme change shows up at the next Layout.
        _bubble.Background = theme.Color.Accent.WithAlpha(36);
        _question.Color = theme.Color.Text;
        _toolLine.Color = theme.Color.TextMuted;

        var x = Bounds.Left + 16;
        var width = Math.Max(0, Bounds.Width - 32);

        // The user bubble — width follows the question's own measure (capped so a paragraph wraps).
        using var font = theme.Typography.Font(_question.FontSize);
        // Text width plus 14 px padding per side, capped at the available width. For example, 180
        // px of text in a 400 px panel gives width 368, bubble 208 and inner 180.
        var bubbleWidth = Math.Min(width, font.MeasureText(_question.Text) + 28);
        var innerWidth = Math.Max(0, bubbleWidth - 28);
        // Arranged at the origin first only to get its wrapped height, then moved into the bubble
        // below.
        _question.ArrangeExact(SKRect.Create(0, 0, innerWidth, 0));
        _question.Layout();
        // At least 1.4 lines tall (18.2 px at size 13); the bubble adds 10 px above and below.
        var innerHeight = Math.Max(_question.FontSize * 1.4f, _question.Bounds.Height);
        _bubble.ArrangeExact(SKRect.Create(x, Bounds.Top + 16, bubbleWidth, innerHeight + 20));
        _question.ArrangeExact(SKRect.Create(_bubble.Bounds.Left + 14, _bubble.Bounds.Top + 10, innerWidth, innerHeight));

        // The markdown reply below, at the density's message gap.
        var y = _bubble.Bounds.Bottom + _density.MessageSpacing;
        // Takes the reply's requested height, never less than 20.
        _reply.Arrange(SKRect.Create(x, y, width, Math.Max(20, _reply.SizeRequest.Height)));

        _toolLine.Arrange(SKRect.Create(x, _reply.Bounds.Bottom + _density.MessageSpacing, width,
            Math.Max(14, _toolLine.SizeRequest.Height)));

        base.Layout();
    }
}
