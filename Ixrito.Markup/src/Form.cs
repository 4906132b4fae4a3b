using System.Collections.Generic;
using System.ComponentModel;
using Ixrito.Reveal;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// A themed markup form: an authored content element stretched to the form's
/// bounds, with an animation island and a reveal layer over it.
///
/// <para>With <see cref="RevealOnLoad"/> the reveal waits until the layout has
/// settled — two layout passes in a row that place every element alike — and
/// then plays: the content fades or wipes in as the reveal allows, with the
/// island and the reveal chrome painted above it. A relayout while the reveal
/// runs re-aims it at the new layout.</para>
/// </summary>
public sealed class Form : Panel, IMarkupChildren
{
    /// <summary>Elements at most this tall count as rules.</summary>
    private const float RuleHeight = 4f;

    /// <summary>
    /// A block is reported only when it spans at least this fraction of the
    /// content's width and height; smaller elements are left out.
    /// </summary>
    private const float BlockFraction = 0.25f;

    /// <summary>
    /// Container types the block scan keeps descending: layout bookkeeping and
    /// scroll machinery. Anything else with its own bounds is reported whole;
    /// without this list the scan stops at those containers and their
    /// children are never reported. Read-only — never add, remove or move
    /// elements during the scan.
    /// </summary>
    private static readonly HashSet<Type> LayoutContainers = new()
    {
        typeof(Panel),
        typeof(StackPanel),
        typeof(WrapPanel),
        typeof(Grid),
        typeof(SplitPane),
        typeof(ScrollView),
        typeof(PageHost),
        typeof(Viewbox),
        typeof(Form),
    };

    /// <summary>
    /// The animation island. Empty until an animation is assigned.
    /// </summary>
    [Description("The animation island played over this form; empty until an animation is assigned.")]
    public AnimationView Island { get; } = new();

    private UiElement? _content;

    public Form()
    {
        // The island is added before the reveal, so the reveal stacks above it; content is later
        // inserted at index 0, below both.
        Children.Add(Island);
        Children.Add(Reveal);
    }

    /// <summary>
    /// The authored content; stretched to the form's bounds. Setting it
    /// mounts the new content and unmounts the old.
    /// </summary>
    [Description("The authored content; stretched to the form's bounds. Setting it mounts the new content and unmounts the old.")]
    public UiElement? Content
    {
        get => _content;
        set
        {
            // Setting the current element again does nothing, so it is not removed and inserted
            // again.
            if (ReferenceEquals(_content, value)) return;
            if (_content != null) Children.Remove(_content);
            _content = value;
            // The Contains check keeps the element from being added twice if it is already a
            // child.
            if (_content != null && !Children.Contains(_content)) Children.Insert(0, _content);
        }
    }

    public FormReveal Reveal { get; } = new();

    /// <summary>
    /// Play the reveal animation once this form's layout has settled. Off by
    /// default.
    /// </summary>
    [Description("Play the reveal animation once this form's layout has settled. Off by default.")]
    public bool RevealOnLoad
    {
        get;
        set;
    }

    /// <summary>The content's own wipe style during the reveal.</summary>
    public WipeStyle ContentWipeStyle { get; set; }

    /// <summary>Crossing direction of the content's own wipe.</summary>
    public WipeDirection ContentWipeDirection { get; set; }

    /// <summary>
    /// The wipe mask's seed; rerolled on every <see cref="Restart"/> so repeat
    /// visits differ.
    /// </summary>
    public int ContentWipeSeed { get; private set; } = Environment.TickCount;

    private bool _settled;
    private int _lastSignature;

    /// <summary>True while the reveal is waiting for the layout to settle.</summary>
    public bool IsSettling => RevealOnLoad && !_settled;

    /// <summary>True when the form carries an animation.</summary>
    public bool HasAnimation => Island.Document != null || Island.Source.Length > 0;

    /// <summary>The markup children: the content, when there is one.</summary>
    public IEnumerable<UiElement> MarkupChildren
    {
        get
        {
            if (_content != null) yield return _content;
        }
    }

    /// <summary>Mounts the markup child as the form's single content element.</summary>
    public void AddMarkupChild(UiElement child)
    {
        if (_content != null)
            throw new InvalidOperationException("A Form holds one content element; a second child has nowhere to go.");
        // The content is mounted through the setter, so it takes index 0 under the island and the
        // reveal.
        Content = child;
    }

    /// <summary>
    /// Replay the mount: unsettle the form and let the reveal begin again on
    /// the live content.
    /// </summary>
    public void Restart()
    {
        // A new seed gives each replay a different wipe mask.
        ContentWipeSeed = Environment.TickCount;
        _settled = false;
        // Clearing the stored signature makes the next pass only record a baseline, so settling
        // again takes two matching passes.
        _lastSignature = 0;
        // The running reveal is stopped here; Begin runs again only once the layout settles a
        // second time.
        Reveal.Cancel();
    }

    public override void Layout()
    {
        if (_content != null) WindowLayout.ArrangeRoot(_content, Bounds);
        // An empty rectangle keeps the island out of the layout when there is no animation.
        Island.Arrange(HasAnimation ? Bounds : SKRect.Empty);
        // The reveal layer gets bounds only while RevealOnLoad is on; otherwise it is arranged
        // empty.
        Reveal.Arrange(RevealOnLoad ? Bounds : SKRect.Empty);
        // The base layout runs after the children are arranged, so the signature below reads the
        // bounds from this pass.
        base.Layout();

        // Without content there is nothing to settle on, so the form stays in the settling state.
        if (!RevealOnLoad || _content == null) return;

        // The content keeps its identity across swaps, so the swap (Content =)
        // is not the restart signal: the layout signature is. A caller that
        // remounts its content must call Restart() to replay the reveal.
        if (_settled)
        {
            // A relayout while settled is a restart, not progress:
            // re-aim the reveal at the new layout.
            if (Reveal.IsRunning)
            {
                // The lists are built now, so the reveal holds a snapshot of this layout rather
                // than a lazy query over live bounds.
                Reveal.Reaim(_content.Bounds, Dividers(_content).ToList(), Blocks(_content).ToList());
            }
            return;
        }

        // The first pass only records a signature; the reveal begins on the first later pass whose
        // signature is the same.
        var signature = Signature(_content);
        if (signature == _lastSignature)
        {
            // Two passes with the same layout: the layout has settled —
            // begin the reveal.
            _settled = true;
            // Dividers and Blocks are passed as lazy sequences here, unlike the Reaim call, which
            // builds lists first.
            Reveal.Begin(_content.Bounds, Dividers(_content), Blocks(_content));
        }
        _lastSignature = signature;
    }

    private static int Signature(UiElement root)
    {
        // The hash covers every element's bounds in tree order, so any move, resize or change in
        // child order changes the signature.
        var hash = new HashCode();
        void Walk(UiElement e)
        {
            hash.Add(e.Bounds.Left);
            hash.Add(e.Bounds.Top);
            hash.Add(e.Bounds.Right);
            hash.Add(e.Bounds.Bottom);
            foreach (var child in e.Children) Walk(child);
        }
        Walk(root);
        return hash.ToHashCode();
    }

    /// <summary>
    /// The horizontal lines running across the content: a rule-sized child
    /// contributes its own middle line, while two stacked children that are
    /// not rules get a line in the gap between them. Lines closer than a
    /// rule's height to the previous one are dropped.
    /// </summary>
    private static IEnumerable<(SKPoint From, SKPoint To)> Dividers(UiElement root)
    {
        // Children with zero width or height are ignored, and the rest are sorted by their top
        // edge.
        var siblings = root.Children
            .Where(c => c.Bounds.Width > 0 && c.Bounds.Height > 0)
            .OrderBy(c => c.Bounds.Top)
            .ToList();
        var ys = new List<float>();
        for (var i = 0; i < siblings.Count; i++)
        {
            var here = siblings[i].Bounds;
            // A child 4 or fewer units tall counts as a rule and adds its own middle line; one
            // from 10 to 13 adds y = 11.5.
            if (here.Height <= RuleHeight) ys.Add(here.MidY);
            else if (i + 1 < siblings.Count)
            {
                // For two stacked blocks, one from 0 to 40 and the next from 50 to 90, the divider
                // sits in the gap at y = 45.
                var next = siblings[i + 1].Bounds;
                // Overlap is an absolutely-placed sibling, not a cell.
                if (next.Height > RuleHeight && next.Top >= here.Bottom)
                    ys.Add((here.Bottom + next.Top) / 2f);
            }
        }
        float last = float.NegativeInfinity;
        foreach (var y in ys.OrderBy(y => y))
        {
            // Lines are sorted first, so one within 4 of the last kept line is dropped: 45 then 48
            // keeps only 45.
            if (y - last <= RuleHeight) continue;
            last = y;
            // Each line spans the root's full width.
            yield return (new SKPoint(root.Bounds.Left, y), new SKPoint(root.Bounds.Right, y));
        }
    }

    /// <summary>
    /// Paint the content masked by its wipe. The wipe coordinates are device
    /// pixels, so the content paints into an offscreen surface at the
    /// <em>current canvas scale</em> — under a host window's transform the
    /// form's logical bounds cover more device pixels, and a 1:1 surface would
    /// clip them. A zero-dimension layer paints nothing; when no surface can
    /// be created the content paints directly at full opacity.
    /// </summary>
    private void DrawContentWiped(SKCanvas canvas, float progress)
    {
        if (_content == null) return;
        // Only the horizontal scale is read, and it is used for both axes.
        var scale = canvas.TotalMatrix.ScaleX;
        if (scale <= 0) scale = 1f;
        // Sizes round up: a width of 100.3 at scale 2 gives a 201-pixel surface.
        int w = (int)MathF.Ceiling(Bounds.Width * scale);
        int h = (int)MathF.Ceiling(Bounds.Height * scale);
        if (w <= 0 || h <= 0) return;
        using var surface = SKSurface.Create(new SKImageInfo(w, h));
        if (surface == null)
        {
            _content.Draw(canvas);
            return;
        }
        // Scaling comes before translating, so the form's top-left corner maps to the surface
        // origin at device scale.
        surface.Canvas.Scale(scale);
        surface.Canvas.Translate(-Bounds.Left, -Bounds.Top);
        _content.Draw(surface.Canvas);
        using var image = surface.Snapshot();
        WipePainter.Paint(canvas, image, Bounds, progress,
            ContentWipeStyle, scale, ContentWipeDirection, ContentWipeSeed);
    }

    /// <summary>
    /// Draw only the rule-sized leaf elements, for revealing a form without its
    /// interactive content.
    /// </summary>
    private static void DrawRules(UiElement element, SKCanvas canvas)
    {
        // This returns only when width and height are both zero; an element with a single zero
        // dimension is still walked.
        if (element.Bounds.Width <= 0 && element.Bounds.Height <= 0) return;

        if (element.Children.Count == 0)
        {
            // Only leaves 1 to 4 units tall are drawn; containers are never drawn themselves, only
            // walked.
            if (element.Bounds.Height > 0 && element.Bounds.Height <= RuleHeight) element.Draw(canvas);
            return;
        }
        foreach (var child in element.Children) DrawRules(child, canvas);
    }

    /// <summary>
    /// The content's blocks for the reveal: elements outside the layout
    /// containers that span at least <see cref="BlockFraction"/> of the content
    /// in both dimensions, ordered top to bottom, then left to right.
    /// </summary>
    private static IEnumerable<SKRect> Blocks(UiElement root)
    {
        return BlockCandidates();

        IEnumerable<SKRect> BlockCandidates()
        {
            // The thresholds come from the root's size: a 800×600 root needs blocks of at least
            // 200×150.
            var minWidth = root.Bounds.Width * BlockFraction;
            var minHeight = root.Bounds.Height * BlockFraction;
            return ReportCandidates(root, isRoot: true).OrderBy(r => r.Top).ThenBy(r => r.Left);

            IEnumerable<SKRect> ReportCandidates(UiElement element, bool isRoot = false)
            {
                // An element with no area is skipped, and so is everything under it.
                if (element.Bounds.Width <= 0 || element.Bounds.Height <= 0) yield break;
                // The root is always descended; the allow-list applies
                // from its children down.
                if (!isRoot && !LayoutContainers.Contains(element.GetType()))
                {
                    if (element.Bounds.Width >= minWidth && element.Bounds.Height >= minHeight)
                        yield return element.Bounds;
                    // An element outside the list ends the descent even when it is too small to
                    // report, so its children are never checked.
                    yield break;
                }
                foreach (var candidate in element.Children.SelectMany(c => ReportCandidates(c)))
                    yield return candidate;
            }
        }
    }

    /// <summary>
    /// Without a reveal the panel draws as usual. With one, the content is held
    /// back until the layout has settled, then fades or wipes in at the
    /// reveal's content opacity; the island and the reveal chrome paint above.
    /// </summary>
    public override void Draw(SKCanvas canvas)
    {
        // Like DrawRules, this only skips drawing when both dimensions are zero.
        if (Bounds.Width <= 0 && Bounds.Height <= 0) return;
        if (!RevealOnLoad)
        {
            base.Draw(canvas);
            return;
        }

        OnDraw(canvas);
        // Before the layout settles, the content is not drawn at all; only the island and the
        // reveal chrome paint.
        if (_content != null && _settled)
        {
            var opacity = Reveal.ContentOpacity;
            if (opacity >= 1f) _content.Draw(canvas);
            else
            {
                if (opacity > 0f && ContentWipeStyle == WipeStyle.Fade)
                {
                    // The layer's alpha comes from the opacity: 0.5 gives alpha 127, after
                    // truncation.
                    using var layer = new SKPaint { Color = SKColors.White.WithAlpha((byte)(opacity * 255f)) };
                    canvas.SaveLayer(layer);
                    _content.Draw(canvas);
                    canvas.Restore();
                }
                else if (opacity > 0f)
                {
                    // Every wipe style except Fade goes through the offscreen surface, with the
                    // opacity used as the wipe's progress.
                    DrawContentWiped(canvas, opacity);
                }
                // Once the chrome is fully in, the content's rules show
                // ahead of the rest of the content.
                if (Reveal.ChromeOpacity >= 1f) DrawRules(_content, canvas);
            }
        }

        // The island and the reveal chrome paint last, above the content, in both the settled and
        // the settling state.
        Island.Draw(canvas);
        Reveal.Draw(canvas);
    }
}
