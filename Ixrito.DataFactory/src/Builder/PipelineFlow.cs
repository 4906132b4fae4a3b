using System;
using System.Collections.Generic;
using System.Linq;
using Ixrito.DataFactory.Application.Builder;
using SkiaSharp;

namespace Ixrito.DataFactory.Builder;

/// <summary>
/// The flow designer canvas — the centrepiece of the pipeline builder.
///
/// Paints what <see cref="FlowLayout"/> describes: a trigger chip at the head, then for each
/// segment either a single card lane or a fan-out of alternative lanes, with a connector and an
/// insert-button on every edge.
/// </summary>
public sealed class PipelineFlow : UiElement
{
    private readonly TextBox _rename = new();
    private readonly List<(SKRect Card, string Id)> _cardRects = new();   // where each drawn card sits
    private readonly List<(SKRect Button, string BeforeId)> _insertRects = new();
    private SKRect _triggerRect;
    private SKPoint _lastPoint;                                           // where the last press landed
    /// <summary>Zoom, in percent. 100 (the default) changes nothing; <see cref="Fit"/> sets it
    /// back to 100.</summary>
    private float _zoom = 100f;

    public const float CardWidth = 340f;                                  // a full vertex's card
    public const float LaneCardWidth = 260f;                              // an alternative's — it sits beside another, so narrower
    public const float LaneGap = 20f;
    public const float MinCardHeight = 56f;
    /// <summary>Pad inside a card. One value so the rename TextBox and the painted text agree —
    /// what hovers on rename must be where the text was.</summary>
    public const float CardPadding = 12f;
    public const float GlyphChip = 28f;
    public const float ConnectorRail = 13f;
    public const float InsertButton = 20f;
    public const float TriggerChipHeight = 28f;

    /// <summary>Zoom limits and step, in percent.</summary>
    public const float ZoomMin = 25f;
    public const float ZoomMax = 400f;
    public const float ZoomStep = 25f;

    public event Action<string>? SelectionChanged;
    public event Action<string>? InsertRequested;
    /// <summary>Fired once per commit, with the id and the new title.</summary>
    public event Action<string, string>? RenameCommitted;
    public event Action? TriggerRequested;

    // ---- state ------------------------------------------------------------
    public PipelineGraph? Graph { get; set; }
    public string? SelectedId { get; private set; }
    /// <summary>The vertex whose name is under a TextBox, or null. The TextBox is one of the flow's
    /// children, so the scene's focus — and with it the keyboard — already belongs to it; this is
    /// only for the paint, which has to know where the card's text is not.</summary>
    public string? RenamingId { get; private set; }

    /// <summary>Zoom in percent, clamped to <see cref="ZoomMin"/>..<see cref="ZoomMax"/>; setting it
    /// lays the flow out again.</summary>
    public float Zoom
    {
        get => _zoom;
        // Every zoom change relays out, because the hit rects are stored already scaled.
        set { _zoom = Math.Clamp(value, ZoomMin, ZoomMax); Layout(); }
    }

    // Exposed so a host can find and act on them without re-deriving the layout.
    public IReadOnlyList<(SKRect Rect, string Id)> Cards => _cardRects;
    public IReadOnlyList<(SKRect Rect, string BeforeId)> Inserts => _insertRects;

    public PipelineFlow()
    {
        Children.Add(_rename);
        // A submitted rename is reported, then the canvas goes back to painting the title.
        _rename.Submitted += text =>
        {
            var id = RenamingId;
            // The id is read before CancelRename clears it; swapping the order would report
            // nothing.
            if (id != null) RenameCommitted?.Invoke(id, text);
            CancelRename();
        };
    }

    public void Select(string id)
    {
        // Reselecting the current vertex raises no event and skips the relayout.
        if (SelectedId == id) return;
        SelectedId = id;
        SelectionChanged?.Invoke(id);
        Layout();
    }

    /// <summary>
    /// Edits a vertex's title in place; the new title is reported through
    /// <see cref="RenameCommitted"/>.
    /// </summary>
    public void BeginRename(string id)
    {
        var node = Graph?.Node(id);
        if (node == null) return;
        RenamingId = id;
        _rename.Text = node.Title;
        Scene?.SetFocus(_rename);
        Layout(); // the canvas hides this vertex's painted title and the TextBox shows.
    }

    /// <summary>Ends an in-place rename.</summary>
    public void CancelRename()
    {
        RenamingId = null;
        Layout();
    }

    /// <summary>Zooms in by one <see cref="ZoomStep"/>, clamped to <see cref="ZoomMax"/>.</summary>
    public void ZoomIn() => Zoom = MathF.Min(ZoomMax, _zoom + ZoomStep);

    /// <summary>Zooms out by one <see cref="ZoomStep"/>, clamped to <see cref="ZoomMin"/>.</summary>
    public void ZoomOut() => Zoom = MathF.Max(ZoomMin, _zoom - ZoomStep);

    /// <summary>Resets the zoom to 100%, the design size.</summary>
    public void Fit() => Zoom = 100f;

    protected override void OnClick()
    {
        var p = _lastPoint;  // a click arrives with no position of its own; the pointer-down kept it
        // Hit order sets priority: trigger, then insert buttons, then cards, so a button
        // overlapping a card edge wins.
        if (_triggerRect.Contains(p)) { TriggerRequested?.Invoke(); return; }
        foreach (var (r, beforeId) in _insertRects)
            if (r.Contains(p)) { InsertRequested?.Invoke(beforeId); return; }
        foreach (var (r, id) in _cardRects)
            if (r.Contains(p)) { Select(id); return; }
        Select(null!);   // a click in empty canvas clears the selection
    }

    protected override void OnPointerDown(PointerEvent e) => _lastPoint = e.Position;

    public override void Layout()
    {
        _cardRects.Clear();
        _insertRects.Clear();
        _triggerRect = SKRect.Empty;
        var g = Graph;
        // With no graph or no bounds nothing is hit-testable: the rect lists and trigger rect are
        // emptied above and the rename box is collapsed, so a click falls through to clearing the
        // selection.
        if (g is null || Bounds.IsEmpty) { _rename.Arrange(SKRect.Empty); base.Layout(); return; }

        // Zoom scales the whole diagram's geometry. Colours and borders stay the same size — a
        // zoomed-in canvas with thicker ink reads as a bigger monitor, not a bigger diagram.
        var zf = _zoom / 100f;
        var top = Bounds.Top + 16f;
        var cx = Bounds.MidX;   // the stem; every segment is centred on it
        _triggerRect = SKRect.Create(cx - 110f * zf, top, 220f * zf, TriggerChipHeight * zf);
        top += TriggerChipHeight * zf + 18f * zf; // chip + gap before first connector

        var segs = FlowLayout.Compute(g);
        for (var i = 0; i < segs.Count; i++)
        {
            var s = segs[i];
            var cardW = (s.IsBranch ? LaneCardWidth : CardWidth) * zf;
            var ids = s.Lanes.SelectMany(l => l.NodeIds).ToArray();
            // Row width counts every node of every lane side by side, with one gap fewer than
            // cards; two branch cards at zoom 100 give 2 × 260 + 20 = 540 wide, centred on the
            // stem.
            var rowWidth = ids.Length * cardW + (ids.Length - 1) * LaneGap * zf;
            var x = cx - rowWidth / 2f;
            var bandHeight = 0f;
            foreach (var id in ids)
            {
                // A card missing from the graph still gets a rect at the draft height, since
                // CardHeight treats null as a draft.
                var h = CardHeight(g.Node(id)) * zf;
                bandHeight = MathF.Max(bandHeight, h);
                _cardRects.Add((SKRect.Create(x, top, cardW, h), id));
                // Each card gets its own insert button, centred on the card and placed 23 units
                // (scaled) above its top, so the button sits in the gap between bands; its id is
                // the card it inserts before.
                _insertRects.Add((SKRect.Create(
                    x + cardW / 2f - InsertButton * zf / 2f, top - 23f * zf,
                    InsertButton * zf, InsertButton * zf), id));
                x += cardW + LaneGap * zf;
            }
            // The next band starts below the tallest card in this one; at zoom 100 a band holding
            // a reviewed card advances by 74 + 46 = 120.
            top += bandHeight + 46f * zf; // band height + gap before next connector
        }

        // The rename TextBox is a real child, arranged over the card this same pass laid out.
        if (RenamingId is { } renaming
            && _cardRects.FirstOrDefault(c => c.Id == renaming).Id is not null)
        {
            var cardRect = _cardRects.First(c => c.Id == renaming).Card;
            _rename.Arrange(SKRect.Create(
                cardRect.Left + CardPadding * zf, cardRect.Top + CardPadding * zf,
                MathF.Max(0, cardRect.Width - 24f * zf), 24f * zf));
        }
        else
            _rename.Arrange(SKRect.Empty);

        base.Layout();
    }

    /// <summary>A reviewed vertex carries an output line under its meta, so its card stands taller
    /// than a draft's.</summary>
    private static float CardHeight(ActivityNode? node) =>
        node is { IsDraft: false } ? 74f : MinCardHeight;

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        // The rects already carry the zoom; type and the offsets inside a card still need it.
        var zf = _zoom / 100f;
        var g = Graph;
        if (g is null) return;

        using var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = theme.Color.Border };
        using var surface = new SKPaint { IsAntialias = true, Color = theme.Color.Surface };
        using var accent = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, Color = theme.Color.Accent };
        using var titleFont = theme.Typography.Font(12.5f * zf);
        using var metaFont = theme.Typography.Font(11f * zf);
        using var titlePaint = new SKPaint { IsAntialias = true, Color = theme.Color.Text };
        using var metaPaint = new SKPaint { IsAntialias = true, Color = theme.Color.TextMuted };

        // The trigger chip.
        canvas.DrawRoundRect(_triggerRect, 999f, 999f, surface);
        canvas.DrawRoundRect(_triggerRect, 999f, 999f, border);
        canvas.DrawText(g.TriggerLabel, _triggerRect.MidX, _triggerRect.MidY + 4f * zf,
            SKTextAlign.Center, titleFont, titlePaint);

        // Connectors and insert buttons between segments.
        foreach (var (button, beforeId) in _insertRects)
        {
            // The insert list is built beside the card list with matching ids, so this lookup
            // always finds a card.
            var top = _cardRects.First(c => c.Id == beforeId).Card; // the card this button inserts before
            // The connector runs from one rail length above the button down to the card's top
            // edge, through the button.
            canvas.DrawLine(top.MidX, button.Top - ConnectorRail * zf, top.MidX, top.Top, border);
            canvas.DrawCircle(button.MidX, button.MidY, button.Width / 2f, surface);
            canvas.DrawCircle(button.MidX, button.MidY, button.Width / 2f, border);
            canvas.DrawLine(button.MidX - 5f * zf, button.MidY, button.MidX + 5f * zf, button.MidY, border);
            canvas.DrawLine(button.MidX, button.MidY - 5f * zf, button.MidX, button.MidY + 5f * zf, border);
        }

        // The vertex cards.
        foreach (var (r, id) in _cardRects)
        {
            var node = g.Node(id);
            canvas.DrawRoundRect(r, 8f * zf, 8f * zf, surface);
            canvas.DrawRoundRect(r, 8f * zf, 8f * zf, id == SelectedId ? accent : border);
            if (node == null) continue;
            // The title and meta are skipped so the TextBox over this card is not drawn on top of
            // painted text; the card frame still shows.
            if (RenamingId == id) continue; // the TextBox painted over the card is the caret now

            var textLeft = r.Left + CardPadding * zf;
            canvas.DrawText(node.Title, textLeft, r.Top + 22f * zf, SKTextAlign.Left, titleFont, titlePaint);
            // A draft says so; a reviewed vertex shows its class and size.
            var meta = node.IsDraft
                ? "draft — not yet reviewed"
                : $"{node.ClassName} · {node.Lines} lines";
            canvas.DrawText(meta, textLeft, r.Top + 40f * zf, SKTextAlign.Left, metaFont, metaPaint);
            // The output dataset, when the vertex declares one.
            if (!node.IsDraft && node.OutputDataset is { } od)
                canvas.DrawText("→ " + od, textLeft, r.Top + MinCardHeight * zf,
                    SKTextAlign.Left, metaFont, metaPaint);
        }
    }
}
