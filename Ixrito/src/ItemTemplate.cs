using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// How a virtualized list (ListBox with IsVirtualizing) displays each item.
/// CreateItem builds a slot visual once per realized slot (≈ enough for the
/// viewport); BindItem points that visual at a (possibly different) item.
/// Slots recycle on scroll, so BindItem must fully reset whatever visual state
/// it sets — call Invalidate() itself if the element doesn't.
/// </summary>
public sealed class ItemTemplate
{
    [Description("Creates the visual for one realized slot. Called once per slot; the element is then reused across items via BindItem.")]
    public required Func<UiElement> CreateItem { get; init; }

    [Description("Binds a data item into a slot's visual: (element, item, index). Called on realization and on every reuse — must fully reset visual state.")]
    public required Action<UiElement, object, int> BindItem { get; init; }

    /// <summary>Convenience template: item.ToString() (or the format result) in one vertically centered text line.</summary>
    public static ItemTemplate Text(Func<object, string>? format = null) => new()
    {
        CreateItem = () => new TextItemElement(),
        BindItem = (element, item, _) => ((TextItemElement)element).Text = format?.Invoke(item) ?? item.ToString() ?? "",
    };

    /// <summary>Convenience template: each bind builds a fresh element and swaps it in as the slot's single child.</summary>
    public static ItemTemplate FromFactory(Func<object, int, UiElement> build) => new()
    {
        CreateItem = () => new FactorySlot(),
        BindItem = (element, item, index) =>
        {
            var slot = (FactorySlot)element;
            // The previous item's child is discarded on every bind. Nothing built by `build` is
            // reused across items.
            slot.Children.Clear();
            slot.Children.Add(build(item, index));
        },
    };

    internal sealed class TextItemElement : UiElement
    {
        public string Text = "";

        /// <summary>
        /// Clicks pass through the text to the list slot underneath.
        /// </summary>
        public TextItemElement() => IsHitTestVisible = false;

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            using var font = theme.Typography.Font(14f);
            using var paint = new SKPaint { Color = IsEffectivelyEnabled ? theme.Color.Text : theme.Color.TextDisabled, IsAntialias = true };
            float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            canvas.DrawText(Text, Bounds.Left + 10f, baseline, SKTextAlign.Left, font, paint);
        }
    }

    /// <summary>Single-child host for factory-built items: arranges its one child to fill the slot.</summary>
    private sealed class FactorySlot : Panel
    {
        /// <summary>
        /// Clicks pass through the host to the list slot underneath; the built child decides its own.
        /// </summary>
        public FactorySlot() => IsHitTestVisible = false;

        public override void Layout()
        {
            // Every child, normally just the one, is stretched to the full slot.
            foreach (var child in Children) child.ArrangeExact(Bounds);
            base.Layout();
        }
    }
}
