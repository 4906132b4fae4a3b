using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SkiaSharp;
namespace Ixrito;

/// <summary>
/// The detail pane of a master-detail collection page: what the designs
/// call the third column. A record is the mounted <see cref="Content"/> —
/// markup, mounted once (framework markup rule 6) and SHOWN or hidden based on
/// <see cref="HasRecord"/> per markup rule 7, so a record's scroll and search
/// state survive switching between invoices.
///
/// While there is nothing to show it paints the empty state itself: the
/// entity's name, its count, and a line saying what selecting does. It is
/// ONE element, not a tree — it owns rules, not widget identity.
/// </summary>
public class BladePane : Panel, IMarkupChildren
{
    [Description("The record's content — identity, action row, sections. Shown only while HasRecord is true.")]
    public UiElement? Content
    {
        get => _content;
        set
        {
            // Assigning the instance already held is a no-op, so its position in Children is not
            // disturbed.
            if (ReferenceEquals(_content, value)) return;
            // The old content leaves Children before the new one is stored, so at most one content
            // element is ever a child.
            if (_content is not null) Children.Remove(_content);
            _content = value;
            if (_content is not null) Children.Add(_content);
        }
    }
    private UiElement? _content;

    [Description("Whether a record is focused. False shows the empty state: entity name, count, EmptyText.")]
    public bool HasRecord { get; set; }

    /// <summary>The entity's name, first line of the empty state ("Invoices").</summary>
    [Description("The entity's name, first line of the empty state (\"Invoices\").")]
    public string EntityName { get; set; } = "";

    /// <summary>How many the list holds, second line of the empty state; negative for none.</summary>
    [Description("How many the list holds, second line of the empty state; negative for none.")]
    public int Count { get; set; } = -1;

    /// <summary>One line saying what selecting does ("Select an invoice to read it.").</summary>
    [Description("One line saying what selecting does (\"Select an invoice to read it.\").")]
    public string EmptyText { get; set; } = "Select a row to read it.";

    /// <summary>Inset around the content and the empty state — the blade rule's 16.</summary>
    [Description("Inset around the content and the empty state — the blade rule's 16.")]
    public float Padding { get; set; } = 16f;

    public IEnumerable<UiElement> MarkupChildren
    {
        // Yields nothing when there is no content, otherwise exactly that one element.
        get { if (_content is not null) yield return _content; }
    }

    public void AddMarkupChild(UiElement child)
    {
        // A second markup child throws instead of quietly replacing the first.
        if (_content is not null)
            throw new InvalidOperationException(
                "A BladePane holds one content element; a second child has nowhere to go.");
        Content = child;
    }

    public override void Layout()
    {
        if (_content is UiElement c)
        {
            // Shown while a record is focused (markup rule 7 — the content lives from
            // the pane's creation so its state survives); hit-testing is this class's
            // to manage, because the container cannot express a conditional mount.
            bool mounted = Children.Contains(c);
            // The setter always mounts new content, so each layout pass brings the mount back in
            // line with HasRecord; a HasRecord change takes effect on the next Layout.
            if (HasRecord && !mounted) Children.Add(c);
            else if (!HasRecord && mounted) Children.Remove(c);
            if (HasRecord)
            {
                c.IsHitTestVisible = true;
                // Content is inset by Padding on every side: a 300×200 pane with padding 16 gives
                // it 268×168.
                c.ArrangeExact(SKRect.Inflate(Bounds, -Padding, -Padding));
            }
        }
        // Runs after the mount change, so base layout sees the current set of children.
        base.Layout();
    }

    /// <summary>Whether the content is mounted — "shown" in markup rule 7's vocabulary.</summary>
    public bool IsContentMounted => _content is not null && Children.Contains(_content);

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        if (HasRecord) return;              // the content's own paint draws then

        ThemeData theme = Theme.Current;
        using SKFont name = theme.Typography.SemiBoldFont(13f);
        using SKFont count = theme.Typography.Font(12f);
        using SKFont hint = theme.Typography.Font(12.5f);
        using var paint = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };

        // Empty name, negative Count and empty text each drop their line; with none left nothing
        // is painted.
        var lines = new List<(string Text, SKFont Font)>();
        if (EntityName.Length > 0) lines.Add((EntityName, name));
        if (Count >= 0) lines.Add((Count.ToString("N0"), count));
        if (EmptyText.Length > 0) lines.Add((EmptyText, hint));
        if (lines.Count == 0) return;
        // Block height is the line spacings plus 4px between lines: spacings 17, 16 and 17 give 50
        // + 8 = 58, so drawing starts 29 above MidY.
        float total = lines.Sum(l => l.Font.Spacing) + 4f * (lines.Count - 1);
        float y = Bounds.MidY - total / 2f;
        foreach (var (text, font) in lines)
        {
            // Skia's Ascent is negative, so subtracting it puts the baseline below the line's top.
            float baseline = y - font.Metrics.Ascent;
            canvas.DrawText(text, Bounds.MidX, baseline, SKTextAlign.Center, font, paint);
            y += font.Spacing + 4f;
        }
    }
}
