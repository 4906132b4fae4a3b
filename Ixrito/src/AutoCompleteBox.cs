/*
 * Provides a text box that shows a popup of matching suggestions while the user types. Each text
 * change re-filters Items into _matches, then opens or closes the popup. The nested
 * SuggestionPopup and SuggestionRow classes hold a reference to the owner and read _matches and
 * _highlight directly, so they always draw the owner's current state. Keyboard input from
 * OnKeyDown and pointer input from the rows both go through Accept. Accept writes the chosen text
 * back, closes the popup and raises SuggestionChosen.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Text entry with a type-down suggestion popup: <see cref="Items"/> filtered by the
/// typed text ride a popup parented on the host window; arrow keys move the
/// highlight, Enter accepts it (firing <see cref="SuggestionChosen"/>), typing
/// beyond narrows as usual.
/// </summary>
public class AutoCompleteBox : TextBox
{
    [Description("The full suggestion source; typing filters it (contains, case-insensitive).")]
    public List<string> Items { get; } = new();

    [Description("Maximum suggestions shown at once.")]
    public int MaxSuggestions { get; set; } = 8;

    [Description("Raised when a suggestion is accepted (Enter or click), with the chosen text.")]
    public event System.Action<string>? SuggestionChosen;

    /// <summary>
    /// Non-null while a popup is open. ClosePopup never clears it; only the close callback passed
    /// to the scene in OpenPopup resets it.
    /// </summary>
    private SuggestionPopup? _popup;
    /// <summary>
    /// Shared with the popup and its rows, which index into it by position, so its order is the
    /// on-screen row order.
    /// </summary>
    private readonly List<string> _matches = new();
    /// <summary>
    /// -1 means no row is highlighted, and Enter then falls through to ordinary text-box handling.
    /// </summary>
    private int _highlight = -1;
    /// <summary>
    /// Set only while Accept writes Text, so its own text change does not re-filter and reopen the
    /// popup.
    /// </summary>
    private bool _suppressReopen;

    public AutoCompleteBox()
    {
        TextChanged += _ => OnTextEdited();
    }

    private void OnTextEdited()
    {
        if (_suppressReopen)
        {
            return;
        }
        _matches.Clear();
        // An unfocused box or empty text leaves _matches empty, which closes the popup below.
        if (IsFocused && Text.Length > 0)
        {
            // Exact case-insensitive matches are dropped, and the cap applies after filtering. For
            // example, Items {"Apple", "Pineapple", "Grape"} with Text "apple" gives only
            // "Pineapple".
            _matches.AddRange(Items
                .Where(item => item.Contains(Text, System.StringComparison.OrdinalIgnoreCase)
                    && !item.Equals(Text, System.StringComparison.OrdinalIgnoreCase))
                .Take(MaxSuggestions));
        }
        // Reset on every edit so an index into the previous match list is never accepted.
        _highlight = -1;
        if (_matches.Count > 0)
        {
            OpenPopup();
        }
        else
        {
            ClosePopup();
        }
    }

    private void OpenPopup()
    {
        // An open popup is reused, since its rows read _matches fresh on layout and draw.
        if (_popup is not null)
        {
            return;
        }
        UiScene? scene = Scene;
        // With no scene there is nowhere to host the popup, so suggestions stay hidden until the
        // next edit.
        if (scene is null)
        {
            return;
        }
        _popup = new SuggestionPopup(this);
        // The callback clears the highlight along with _popup, so a reopened popup starts with
        // nothing selected.
        scene.OpenPopup(_popup, () =>
        {
            _popup = null;
            _highlight = -1;
        }, true);
    }

    private void ClosePopup()
    {
        if (_popup is not null)
        {
            Scene?.ClosePopup(_popup);
        }
    }

    internal void Accept(string suggestion)
    {
        // Must be set before Text is assigned. Clearing it again before ClosePopup keeps later
        // typing filtering normally.
        _suppressReopen = true;
        Text = suggestion;
        SetCaret(Text.Length, false);
        _suppressReopen = false;
        ClosePopup();
        SuggestionChosen?.Invoke(suggestion);
    }

    protected internal override void OnFocusLost()
    {
        base.OnFocusLost();
        ClosePopup();
    }

    protected internal override bool OnKeyDown(KeyEvent e)
    {
        // Arrow keys and Enter are taken over only while suggestions are showing; otherwise the
        // base text box handles them.
        if (_popup is not null && _matches.Count > 0)
        {
            switch (e.Key)
            {
                case Key.Down:
                    // Wraps forward. With 3 matches, -1 goes to 0 and 2 goes to 0.
                    _highlight = (_highlight + 1) % _matches.Count;
                    return true;
                case Key.Up:
                    // Wraps backward. From -1 or 0 it jumps to the last row, index 2 for 3
                    // matches.
                    _highlight = _highlight <= 0 ? _matches.Count - 1 : _highlight - 1;
                    return true;
                case Key.Enter:
                    if (_highlight >= 0)
                    {
                        Accept(_matches[_highlight]);
                        return true;
                    }
                    break;
            }
        }
        return base.OnKeyDown(e);
    }

    private sealed class SuggestionPopup : Panel
    {
        private const float RowHeight = 28f;
        private readonly AutoCompleteBox _owner;

        public SuggestionPopup(AutoCompleteBox owner)
        {
            _owner = owner;
        }

        protected override SKColor ResolveBackground(ThemeData theme) =>
            Background ?? theme.Color.Surface;

        public override void Layout()
        {
            CornerRadius = Theme.Current.CornerRadius.Medium;
            // Each row is 28 high, plus 4 of padding above and below. For example, 3 matches give
            // 3 × 28 + 8 = 92.
            float height = _owner._matches.Count * RowHeight + 8f;
            Place(SKRect.Create(_owner.Bounds.Left, _owner.Bounds.Bottom + 4f, _owner.Bounds.Width, height));
            // Rows are rebuilt only when the count changes. Same-count edits reuse the rows, which
            // still show new text because they read _matches by index.
            if (Children.Count != _owner._matches.Count)
            {
                Children.Clear();
                for (int index = 0; index < _owner._matches.Count; index++)
                {
                    Children.Add(new SuggestionRow(_owner, index));
                }
            }
            float top = Bounds.Top + 4f;
            foreach (UiElement row in Children)
            {
                row.ArrangeExact(SKRect.Create(Bounds.Left + 4f, top, Bounds.Width - 8f, RowHeight));
                top += RowHeight;
            }
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            // The shadow is drawn before the base panel background, so only the part outside the
            // rounded rect stays visible.
            Elevation.DrawShadow(canvas, Bounds, CornerRadius, Theme.Current.Shadow.Flyout);
            base.OnDraw(canvas);
            using var stroke = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1f,
                Color = Theme.Current.Color.Border,
                IsAntialias = true,
            };
            canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, stroke);
        }

        private sealed class SuggestionRow : UiElement
        {
            private readonly AutoCompleteBox _owner;
            private readonly int _index;

            public SuggestionRow(AutoCompleteBox owner, int index)
            {
                _owner = owner;
                _index = index;
            }

            protected internal override void OnPointerEnter()
            {
                // Hovering moves the shared highlight, so the arrow keys continue from the row
                // under the pointer.
                _owner._highlight = _index;
            }

            protected internal override void OnClick()
            {
                // A row can outlive a shrink of _matches until the next layout, so stale indices
                // are ignored.
                if (_index < _owner._matches.Count)
                {
                    _owner.Accept(_owner._matches[_index]);
                }
            }

            protected override void OnDraw(SKCanvas canvas)
            {
                if (_index >= _owner._matches.Count)
                {
                    return;
                }
                ThemeData theme = Theme.Current;
                if (_owner._highlight == _index || IsHovered)
                {
                    using var fill = new SKPaint
                    {
                        Color = theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover),
                        IsAntialias = true,
                    };
                    canvas.DrawRoundRect(Bounds, 5f, 5f, fill);
                }
                using SKFont font = theme.Typography.Font(_owner.FontSize);
                using var paint = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
                // Skia's ascent is negative. Offsetting by half of ascent plus descent centres the
                // glyph box vertically on the row's midpoint.
                float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
                canvas.DrawText(_owner._matches[_index], Bounds.Left + 10f, baseline, SKTextAlign.Left, font, paint);
            }
        }
    }
}
