using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>A desktop menu strip: top-level labels; pressing one reveals its dropdown; sliding between labels swaps popups. Hosts own the item model and handlers — the toolkit only renders and reports clicks (the MenuItem.Clicked contract).</summary>
public class MenuBar : UiElement
{
	/// <summary>The top-level menu items; children become dropdowns, childless items click directly.</summary>
	[Description("The top-level menu items; children become dropdowns, childless items click directly.")]
	public List<MenuItem> Items { get; } = new();

	/// <summary>Text size in logical pixels.</summary>
	[Description("Text size in logical pixels.")]
	public float FontSize { get; set; } = 12.5f;

	/// <summary>Raised just before a dropdown opens — the app's chance to refresh IsEnabled gating so items reflect current state, not build-time state.</summary>
	[Description("Raised just before a dropdown opens — the app's chance to refresh IsEnabled gating so items reflect current state, not build-time state.")]
	public Action? Opening;

	/// <summary>Optional element docked at the bar's right edge (e.g. a compact theme toggle).</summary>
	[Description("Optional element docked at the bar's right edge (e.g. a compact theme toggle).")]
	public UiElement? TrailingContent { get; set; }

	/// <summary>
	/// -1 means no dropdown is open; the hover-switch and the accent highlight both test this
	/// against a row index.
	/// </summary>
	private int _openIndex = -1;
	private MenuPopup? _openPopup;

	public override void Layout()
	{
		var trailing = TrailingContent;
		// Children are rebuilt only when the count stops matching Items plus the optional trailing
		// element, so edits that keep the count leave stale MenuBarItem wrappers in place.
		if (Children.Count != Items.Count + (trailing != null ? 1 : 0))
		{
			Children.Clear();
			for (var i = 0; i < Items.Count; i++) Children.Add(new MenuBarItem(this, i));
			if (trailing != null) Children.Add(trailing);
		}
		using var font = Theme.Current.Typography.Font(FontSize);
		var maxRight = Bounds.Right - 6;
		if (trailing != null)
		{
			// Before its first arrange the trailing element has zero width, so 80 stands in until
			// a real width exists.
			var w = trailing.Bounds.Width > 0 ? trailing.Bounds.Width : 80;
			trailing.ArrangeExact(SKRect.Create(Bounds.Right - w - 8, Bounds.MidY - 11, w, 22));
			maxRight = trailing.Bounds.Left - 8;
		}
		var x = Bounds.Left + 6;
		var fits = true;
		for (var i = 0; i < Items.Count; i++)
		{
			var w = font.MeasureText(Items[i].Text) + 24;
			// Once one label overflows, every later label is hidden too, even a shorter one that
			// would fit; with maxRight at 300, x at 250 and widths of 60 then 20, both get empty
			// bounds.
			fits &= x + w <= maxRight;
			// A default rect gives zero width, which OnDraw treats as hidden.
			Children[i].ArrangeExact(fits ? SKRect.Create(x, Bounds.Top + 4, w, Bounds.Height - 8) : default);
			if (fits) x += w + 2;
		}
		base.Layout();
	}

	protected override void OnDraw(SKCanvas canvas)
	{
		var theme = Theme.Current;
		using var bg = new SKPaint { Color = theme.Color.Surface, IsAntialias = true };
		canvas.DrawRoundRect(Bounds, 6, 6, bg);
		using var line = new SKPaint { Color = theme.Color.Border, StrokeWidth = 1 };
		canvas.DrawLine(Bounds.Left, Bounds.Bottom, Bounds.Right, Bounds.Bottom, line);
	}

	/// <summary>
	/// Holds an index rather than the MenuItem, so it always reads the current entry in owner.Items
	/// at that slot.
	/// </summary>
	private sealed class MenuBarItem(MenuBar owner, int index) : UiElement
	{
		protected internal override void OnPointerDown(PointerEvent e)
		{
			// Only the left button opens a menu or clicks a top-level command.
			if (e.Button != PointerButton.Left) return;
			var item = owner.Items[index];
			if (item.Items.Count == 0)
			{
				// A childless top-level item acts as a command straight from the bar, and nothing
				// opens.
				if (item.IsEnabled) item.RaiseClicked();
				return;
			}
			owner.OpenMenu(index);
		}

		protected internal override void OnPointerEnter()
		{
			// Sliding along the bar switches dropdowns once one is open (real menu behavior).
			if (owner._openIndex >= 0 && owner._openIndex != index) owner.OpenMenu(index);
		}

		protected override void OnDraw(SKCanvas canvas)
		{
			if (Bounds.Width <= 0) return;
			var theme = Theme.Current;
			var open = owner._openIndex == index;
			if (open || (IsHovered && IsEffectivelyEnabled))
			{
				using var fill = new SKPaint { Color = open ? theme.Color.Accent : theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover), IsAntialias = true };
				canvas.DrawRoundRect(Bounds, 5, 5, fill);
			}
			using var font = theme.Typography.Font(owner.FontSize);
			using var paint = new SKPaint
			{
				Color = !owner.Items[index].IsEnabled || !IsEffectivelyEnabled ? theme.Color.TextDisabled : open ? theme.Color.TextOnAccent : theme.Color.Text,
				IsAntialias = true,
			};
			// Ascent is negative in Skia, so this centres the glyph box vertically on MidY instead
			// of resting the text on it.
			var baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
			canvas.DrawText(owner.Items[index].Text, Bounds.MidX, baseline, SKTextAlign.Center, font, paint);
		}
	}

	/// <summary>
	/// Opening runs before the same-index and no-scene checks, so it also fires when the call ends
	/// up changing nothing.
	/// </summary>
	public void OpenMenu(int index)
	{
		// Give the application an opportunity to update the state before the popup is drawn.
		Opening?.Invoke();
		var scene = Scene;
		// Re-pressing the open label returns early and leaves the dropdown open.
		if (scene == null || _openIndex == index) return;
		var previousPopup = _openPopup;
		// The old group closes before the state is reassigned, so its close callback clears the
		// fields before the new popup's values are stored.
		if (previousPopup is not null) scene.ClosePopupGroup(previousPopup);
		var item = Items[index];
		// Reaching here for a childless or disabled item leaves the previous popup closed and nothing open.
		if (item.Items.Count == 0 || !item.IsEnabled) return;
		var popup = new MenuPopup(item.Items, MenuPopup.MenuPlacement.Below, Children[index], default, FontSize);
		_openIndex = index;
		_openPopup = popup;
		// The close callback resets the open state however the popup goes away, whether by click,
		// escape or a swap.
		scene.OpenPopup(popup, () => { _openIndex = -1; _openPopup = null; }, true);
	}
}

/// <summary>One node of a menu: a leaf command, a submenu (non-empty Items), or a separator. Hosts own invocation; only leaf Clicked events reach host code.</summary>
public sealed class MenuItem
{
	/// <summary>The stable key a host matches on; empty falls back to Text.</summary>
	[Description("The stable key a host matches on; empty falls back to Text.")]
	public string Name { get; set; } = "";

	/// <summary>The item's caption.</summary>
	[Description("The item's caption.")]
	public string Text { get; set; } = "";

	/// <summary>Disabled items render muted and ignore clicks.</summary>
	[Description("Disabled items render muted and ignore clicks.")]
	public bool IsEnabled { get; set; } = true;

	/// <summary>Child items; non-empty makes this item open a submenu instead of clicking.</summary>
	[Description("Child items; non-empty makes this item open a submenu instead of clicking.")]
	public List<MenuItem> Items { get; } = new();

	/// <summary>Display-only shortcut hint shown right-aligned and muted (the toolkit does not bind keys).</summary>
	[Description("Display-only shortcut hint shown right-aligned and muted (the toolkit does not bind keys).")]
	public string? ShortcutText { get; set; }

	/// <summary>Leading glyph rendered in the menu's icon gutter; None leaves the gutter empty.</summary>
	[Description("Leading glyph rendered in the menu's icon gutter; None leaves the gutter empty.")]
	public IconGlyph Glyph { get; set; } = IconGlyph.None;

	/// <summary>Tint for the glyph; null follows the text color.</summary>
	[Description("Tint for the glyph; null follows the text color.")]
	public SKColor? GlyphColor { get; set; }

	/// <summary>Label colour; null follows the theme (Text, or TextDisabled when disabled). For a destructive command, whose weight should read before the words do.</summary>
	[Description("Label colour; null follows the theme (Text, or TextDisabled when disabled). For a destructive command, whose weight should read before the words do.")]
	public SKColor? TextColor { get; set; }

	/// <summary>Hover text for the row. For a disabled item, the rule that disables it: an action the app refuses states why.</summary>
	[Description("Hover text for the row. For a disabled item, the rule that disables it: an action the app refuses states why.")]
	public string? Tooltip { get; set; }

	/// <summary>Separators render as a divider line and ignore clicks.</summary>
	[Description("Separators render as a divider line and ignore clicks.")]
	public bool IsSeparator { get; set; }

	/// <summary>Renders a check gutter; IsChecked shows the check glyph.</summary>
	[Description("Renders a check gutter; IsChecked shows the check glyph.")]
	public bool IsCheckable { get; set; }

	/// <summary>Whether a checkable item shows its check glyph.</summary>
	[Description("Whether a checkable item shows its check glyph.")]
	public bool IsChecked { get; set; }

	/// <summary>Raised when this (leaf, enabled) item is clicked; the menu chain closes first.</summary>
	[Description("Raised when this (leaf, enabled) item is clicked; the menu chain closes first.")]
	public event Action? Clicked;

	public static MenuItem Separator() => new() { IsSeparator = true };
	/// <summary>
	/// Raises only; the callers decide whether the item is enabled, a leaf, or not a separator.
	/// </summary>
	internal void RaiseClicked() => Clicked?.Invoke();
	/// <summary>Test-only invocation path: exercises the same Clicked chain a real click does without needing a live pointer route.</summary>
	public void RaiseClickedForTest() => Clicked?.Invoke();
}

/// <summary>A scene-level dropdown surface: anchored below a menu-bar trigger or at a point for context menus; hovered submenu rows open a chained child popup.</summary>
internal sealed class MenuPopup : Panel
{
	/// <summary>Where a popup is anchored: below a menu-bar trigger; to the right of a submenu row (chains a child popup); or at a raw point (a context menu's pointer-down position).</summary>
	internal enum MenuPlacement { Below, RightOf, AtPoint, BelowAlignRight }

	private const float RowHeight = 28;
	private const float SeparatorHeight = 9;
	private const float Inset = 4;
	private const float MinWidth = 224;
	private readonly IReadOnlyList<MenuItem> _items;
	private readonly MenuPlacement _placement;
	private readonly UiElement? _anchor;
	private readonly SKPoint _point;
	private readonly float _fontSize;

	/// <summary>
	/// point is used only for AtPoint placement; the menu bar passes default.
	/// </summary>
	public MenuPopup(IReadOnlyList<MenuItem> items, MenuPlacement placement, UiElement? anchor = null, SKPoint point = default, float fontSize = 12.5f)
	{
		_items = items;
		_placement = placement;
		_anchor = anchor;
		_point = point;
		_fontSize = fontSize;
		// One row per item, in list order, including separators.
		foreach (var item in items) Children.Add(new MenuItemRow(this, item));
	}

	protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

	/// <summary>
	/// Sizes the menu to its widest row (at least MinWidth) and its rows, places it by
	/// placement — under the anchor (left- or right-aligned), right of a submenu row, or at the
	/// point — and keeps it inside the scene root, flipping up or left where it would run off.
	/// </summary>
	public override void Layout()
	{
		CornerRadius = Theme.Current.CornerRadius.Medium;
		using var font = Theme.Current.Typography.Font(_fontSize);
		bool hasIcons = _items.Any(i => i.IsCheckable || i.Glyph != IconGlyph.None);
		float width = MinWidth, height = Inset * 2;
		foreach (var item in _items)
		{
			height += item.IsSeparator ? SeparatorHeight : RowHeight;
			if (item.IsSeparator) continue;
			// Label padding 8 each side, the icon gutter, and room for a shortcut or caret.
			float row = 16 + (hasIcons ? 22 : 0) + font.MeasureText(item.Text)
				+ (item.ShortcutText is { } s ? 24 + font.MeasureText(s) : item.Items.Count > 0 ? 24 : 0);
			width = Math.Max(width, row + Inset * 2);
		}
		var anchor = _anchor?.Bounds ?? SKRect.Create(_point.X, _point.Y, 0, 0);
		var root = Scene?.Root?.Bounds ?? SKRect.Create(0, 0, float.MaxValue / 4, float.MaxValue / 4);
		float x, y;
		switch (_placement)
		{
			case MenuPlacement.RightOf:
				x = anchor.Right + 2;
				y = anchor.Top - Inset;
				// No room on the right: the submenu opens to the left of its row instead.
				if (x + width > root.Right && anchor.Left - 2 - width >= root.Left) x = anchor.Left - 2 - width;
				break;
			case MenuPlacement.AtPoint:
				x = _point.X;
				y = _point.Y;
				if (x + width > root.Right && _point.X - width >= root.Left) x = _point.X - width;
				if (y + height > root.Bottom && _point.Y - height >= root.Top) y = _point.Y - height;
				break;
			case MenuPlacement.BelowAlignRight:
				x = anchor.Right - width;
				y = anchor.Bottom + 2;
				if (y + height > root.Bottom && anchor.Top - 2 - height >= root.Top) y = anchor.Top - 2 - height;
				break;
			default:
				x = anchor.Left;
				y = anchor.Bottom + 2;
				if (y + height > root.Bottom && anchor.Top - 2 - height >= root.Top) y = anchor.Top - 2 - height;
				break;
		}
		x = Math.Clamp(x, root.Left, Math.Max(root.Left, root.Right - width));
		y = Math.Clamp(y, root.Top, Math.Max(root.Top, root.Bottom - height));
		Place(SKRect.Create(x, y, width, height));
		float top = Bounds.Top + Inset;
		foreach (var row in Children.OfType<MenuItemRow>())
		{
			float h = row.Item.IsSeparator ? SeparatorHeight : RowHeight;
			row.ArrangeExact(SKRect.Create(Bounds.Left + Inset, top, width - Inset * 2, h));
			top += h;
		}
		base.Layout();
	}

	protected override void OnDraw(SKCanvas canvas)
	{
		// The standard popup shadow.
		Elevation.DrawShadow(canvas, Bounds, CornerRadius, Theme.Current.Shadow.Flyout);
		base.OnDraw(canvas);
		using var border = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Theme.Current.Color.Border, IsAntialias = true };
		canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, border);
	}

	private sealed class MenuItemRow : UiElement
	{
		private readonly MenuPopup _owner;

		public MenuItem Item { get; }

		public MenuItemRow(MenuPopup owner, MenuItem item)
		{
			_owner = owner;
			Item = item;
			// An empty tooltip becomes null, so no blank hover bubble shows.
			Tooltip = string.IsNullOrEmpty(item.Tooltip) ? null : item.Tooltip;
			// Separators take no hover, so they never open or close a submenu.
			if (item.IsSeparator) IsHitTestVisible = false;
		}

		protected internal override void OnPointerEnter() => _owner.OnRowHovered(this);

		protected internal override void OnClick()
		{
			// Submenu rows open on hover, so a click on one does nothing.
			if (Item.IsSeparator || !Item.IsEnabled || Item.Items.Count > 0) return;
			Item.RaiseClicked();
			// The handler runs first and the whole chain then closes, including parent popups.
			_owner.Scene?.ClosePopupGroup(_owner);
		}

		protected override void OnDraw(SKCanvas canvas)
		{
			var theme = Theme.Current;
			if (Item.IsSeparator)
			{
				using var line = new SKPaint { Color = theme.Color.Border, StrokeWidth = 1 };
				canvas.DrawLine(Bounds.Left + 6, Bounds.MidY, Bounds.Right - 6, Bounds.MidY, line);
				return;
			}
			// The row whose submenu is open keeps its highlight while the pointer is inside the
			// child popup.
			if (Item.IsEnabled && (IsHovered || _owner._openSubRow == this))
			{
				using var hover = new SKPaint { Color = theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover), IsAntialias = true };
				canvas.DrawRoundRect(Bounds, 5, 5, hover);
			}
			using var font = theme.Typography.Font(_owner._fontSize);
			var baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
			using var paint = new SKPaint { Color = Item.IsEnabled ? theme.Color.Text : theme.Color.TextDisabled, IsAntialias = true };
			var textX = Bounds.Left + 8;
			// If any sibling has a check or glyph, every row shifts by the 22-pixel gutter so all
			// the labels line up.
			var hasIcons = _owner._items.Any(i => i.IsCheckable || i.Glyph != IconGlyph.None);
			if (hasIcons)
			{
				if (Item.IsCheckable && Item.IsChecked)
					IconRenderer.Draw(canvas, IconGlyph.Check, SKRect.Create(Bounds.Left + 6, Bounds.MidY - 7, 14, 14), paint.Color, 1.6f);
				else if (!Item.IsCheckable && Item.Glyph != IconGlyph.None)
				{
					// A disabled row ignores GlyphColor so the icon stays muted with the label.
					var glyphColor = !Item.IsEnabled ? theme.Color.TextDisabled : Item.GlyphColor ?? paint.Color;
					IconRenderer.Draw(canvas, Item.Glyph, SKRect.Create(Bounds.Left + 6, Bounds.MidY - 7, 14, 14), glyphColor, 1.5f);
				}
				textX += 22;
			}
			var labelColor = paint.Color;
			if (Item.IsEnabled && Item.TextColor is { } textColor) paint.Color = textColor;
			canvas.DrawText(Item.Text, textX, baseline, SKTextAlign.Left, font, paint);
			// The label colour is restored so the shortcut and caret logic start from the theme
			// colour and not TextColor.
			paint.Color = labelColor;
			// Submenu items show a caret instead of a shortcut; explicit shortcuts still win.
			if (Item.ShortcutText is { } shortcut)
			{
				paint.Color = theme.Color.TextMuted;
				canvas.DrawText(shortcut, Bounds.Right - 8, baseline, SKTextAlign.Right, font, paint);
			}
			else if (Item.Items.Count > 0)
			{
				paint.Style = SKPaintStyle.Stroke;
				paint.StrokeWidth = 1.5f;
				paint.StrokeCap = SKStrokeCap.Round;
				paint.Color = theme.Color.TextMuted;
				var cx = Bounds.Right - 14;
				canvas.DrawLine(cx, Bounds.MidY - 4, cx + 4, Bounds.MidY, paint);
				canvas.DrawLine(cx + 4, Bounds.MidY, cx, Bounds.MidY + 4, paint);
			}
		}
	}

	private void OnRowHovered(MenuItemRow row)
	{
		// Moving onto any row first tears down whatever submenu a sibling opened.
		if (_openSubRow == row) return; // already showing this row's submenu
		var previous = _openSubmenu;
		if (previous != null) Scene?.ClosePopup(previous);
		// A disabled submenu row closes its sibling's submenu and opens none of its own.
		if (row.Item.Items.Count > 0 && row.Item.IsEnabled)
		{
			var submenu = new MenuPopup(row.Item.Items, MenuPlacement.RightOf, row, default, _fontSize);
			_openSubRow = row;
			_openSubmenu = submenu;
			// The parent is passed as owner, so closing the group from a leaf also removes this
			// submenu.
			Scene?.OpenPopup(submenu, this, () =>
			{
				// Child chain removed itself on click/escape; forget it.
				_openSubRow = null;
				_openSubmenu = null;
			});
		}
	}

	private MenuItemRow? _openSubRow;
	private MenuPopup? _openSubmenu;

	/// <summary>Test seam: the row labels, in order.</summary>
	internal IReadOnlyList<string> ItemLabels => [.. Children.OfType<MenuItemRow>().Select(r => r.Item.Text)];
}
