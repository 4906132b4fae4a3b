/*
 * Holds at most one pending ChatApproval and shows it as a card with a step title, the question
 * text and Approve and Deny buttons. Ask stores the approval and lays out the card. Both buttons
 * go through Decide, which resolves the approval, clears the card and then raises Decided. With
 * nothing pending, Layout collapses every child to an empty rect, OnDraw skips the border and
 * PreferredHeight is 0, so the card takes no room in its stack.
 */
using Ixrito;

namespace Ixrito.Chat;

/// <summary>
/// The inline approval prompt a Workflow pane shows when a step needs the user's say-so. Shows WHO is
/// asking (the step) and WHAT with (the question); Approve lets the run continue, Deny stops it at this step.
/// </summary>
public sealed class WorkflowApprovalCard : Panel
{
    private ChatApproval? _pending;
    private readonly Icon _glyph = new() { Glyph = IconGlyph.AlertTriangle };
    private readonly Label _step = new() { FontSize = 12.5f, Bold = true };
    private readonly TextBlock _question = new() { FontSize = 11.5f };
    private readonly Button _approve = new() { Text = "Approve" };
    private readonly Button _deny = new() { Text = "Deny", Variant = ButtonVariant.Outline };

    /// <summary>True while a decision is awaiting — the card draws itself only then.</summary>
    public bool HasPending => _pending is not null;

    /// <summary>
    /// Raised after the approval is resolved and the card cleared, with true for Approve; it is not
    /// raised when a click arrives with nothing pending.
    /// </summary>
    public event Action<bool>? Decided;

    public WorkflowApprovalCard()
    {
        CornerRadius = 6;
        Children.Add(_glyph);
        Children.Add(_step);
        Children.Add(_question);
        Children.Add(_approve);
        Children.Add(_deny);
        _approve.Clicked += () => Decide(true);
        _deny.Clicked += () => Decide(false);
    }

    public string StepForTest => _step.Text;
    public string QuestionForTest => _question.Text;
    public Button ApproveButtonForTest => _approve;
    public Button DenyButtonForTest => _deny;

    public void Ask(string step, ChatApproval approval, string question)
    {
        // A second Ask replaces the stored approval; the earlier one is neither approved nor
        // denied here.
        _pending = approval;
        _step.Text = step;
        _question.Text = question;
        // Layout runs at once so the children get real bounds in place of the empty rects from the
        // idle state.
        Layout();
    }

    public void Clear()
    {
        _pending = null;
        _step.Text = "";
        _question.Text = "";
        Layout();
    }

    public void DecideForTest(bool approved) => Decide(approved);

    private void Decide(bool approved)
    {
        // The null guard makes repeated clicks after a decision do nothing, because Clear has
        // already reset _pending.
        var pending = _pending;
        if (pending is null)
        {
            return;
        }
        if (approved)
        {
            pending.Approve();
        }
        else
        {
            pending.Deny();
        }
        // Clearing before Decided fires means handlers see HasPending as false and can call Ask
        // again without the new request being wiped.
        Clear();
        Decided?.Invoke(approved);
    }

    public override void Layout()
    {
        var theme = Theme.Current;
        Background = theme.Color.Surface;
        if (_pending is null)
        {
            foreach (var child in Children)
            {
                child.Bounds = SkiaSharp.SKRect.Empty;
            }
            base.Layout();
            return;
        }
        var x = Bounds.Left + 12;
        // The width takes off 12 of padding on each side and is clamped at 0, so a very narrow
        // card gets no negative widths.
        var width = Math.Max(0, Bounds.Width - 24);
        var y = Bounds.Top + 12;
        _glyph.Bounds = SkiaSharp.SKRect.Create(x, y + 1, 14, 14);
        _step.Bounds = SkiaSharp.SKRect.Create(x + 20, y, width - 20, 18);
        y += 24;
        _question.Bounds = SkiaSharp.SKRect.Create(x, y, width, 34);
        y += 40;
        _approve.Bounds = SkiaSharp.SKRect.Create(x, y, 84, 28);
        // Deny sits 92 to the right, which is Approve's 84 plus an 8 gap. The buttons end at
        // Top+12+24+40+28 = 104, and with 12 of bottom padding that gives PreferredHeight's 116.
        _deny.Bounds = SkiaSharp.SKRect.Create(x + 92, y, 66, 28);
        base.Layout();
    }

    protected override void OnDraw(SkiaSharp.SKCanvas canvas)
    {
        base.OnDraw(canvas);
        if (_pending is null)
        {
            return;
        }
        // The border is drawn after base.OnDraw so it sits over the background, and its radius of
        // 6 matches CornerRadius.
        using var border = new SkiaSharp.SKPaint { Color = Theme.Current.Color.StatusNew, IsStroke = true, StrokeWidth = 1, IsAntialias = true };
        canvas.DrawRoundRect(Bounds, 6, 6, border);
    }

    /// <summary>The height the stack should give this card — 0 when nothing is pending.</summary>
    public float PreferredHeight => _pending is null ? 0 : 116;
}
