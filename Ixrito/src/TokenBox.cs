using System.ComponentModel;
using SkiaSharp;

namespace Ixrito
{
    /// <summary>
    /// A wrapping token field: typed tokens (Enter or comma commits them) plus deletable
    /// <see cref="Chip"/>s, all inside one bordered box. Backspace on an empty entry deletes
    /// the last chip — the classic tag-field affordance.
    /// </summary>
    public class TokenBox : UiElement
    {
        public TokenBox()
        {
            _entry = new InlineEntry(this) { Placeholder = "Add..." };
            _wrap = new WrapPanel { ItemSpacing = 6f, RowSpacing = 6f, Padding = 6f };
            Children.Add(_wrap);
            SyncChips();
        }

        /// <summary>The current tokens. Mutate via AddToken/RemoveToken (or edit and call Refresh-like SyncChips via add/remove).</summary>
        [Description("The current tokens. Mutate via AddToken/RemoveToken (or edit and call Refresh-like SyncChips via add/remove).")]
        public List<string> Tokens { get; } = [];

        /// <summary>Placeholder of the inline entry field.</summary>
        [Description("Placeholder of the inline entry field.")]
        public string Placeholder { get => _entry.Placeholder; set => _entry.Placeholder = value; }

        /// <summary>Whether the inline entry is shown, so a person can type a token. Off for a list filled only by picking elsewhere; chips stay removable.</summary>
        [Description("Whether the inline entry is shown, so a person can type a token. Off for a list filled only by picking elsewhere; chips stay removable.")]
        public bool AllowsEntry
        {
            get => _allowsEntry;
            set
            {
                if (_allowsEntry == value)
                {
                    return;
                }
                _allowsEntry = value;
                SyncChips();
            }
        }

        /// <summary>Raised whenever the token set changes.</summary>
        [Description("Raised whenever the token set changes.")]
        public event Action? TokensChanged;

        public void AddToken(string token)
        {
            token = token.Trim();
            // Tokens are trimmed and compared ignoring case, so " Foo" after "foo" is dropped
            // silently with no event.
            if (token.Length == 0 || Tokens.Contains(token, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }
            Tokens.Add(token);
            SyncChips();
            TokensChanged?.Invoke();
        }

        public void SetTokens(IEnumerable<string> tokens)
        {
            ArgumentNullException.ThrowIfNull(tokens);
            Tokens.Clear();
            // Duplicates within the input collapse to their first spelling; TokensChanged fires
            // even when the list ends up equal to before.
            foreach (var token in tokens.Select(t => t.Trim()))
            {
                if (token.Length > 0 && !Tokens.Contains(token, StringComparer.OrdinalIgnoreCase))
                {
                    Tokens.Add(token);
                }
            }
            SyncChips();
            TokensChanged?.Invoke();
        }

        public void RemoveToken(string token)
        {
            if (Tokens.RemoveAll(t => string.Equals(t, token, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                SyncChips();
                TokensChanged?.Invoke();
            }
        }

        /// <summary>
        /// Removes only the last chip, for Backspace in an empty entry; an empty list does nothing
        /// and raises no event.
        /// </summary>
        private void RemoveLast()
        {
            if (Tokens.Count == 0)
            {
                return;
            }
            Tokens.RemoveAt(Tokens.Count - 1);
            SyncChips();
            TokensChanged?.Invoke();
        }

        private void SyncChips()
        {
            // Chips are rebuilt from Tokens every time, so the wrap panel never holds stale chips.
            _wrap.Children.Clear();
            foreach (var token in Tokens)
            {
                // The chip removes its token by text, not index, so it still works after the list
                // shifts.
                var captured = token;
                var chip = new Chip { Text = token, IsRemovable = true, FontSize = 12.5f };
                chip.Removed += () => RemoveToken(captured);
                _wrap.Children.Add(chip);
            }
            // Without entry the field holds chips only and nothing can be typed in.
            if (!_allowsEntry)
            {
                return;
            }
            // An entry is a line: it keeps a real width so typed tokens have room.
            _entry.Bounds = SKRect.Create(0f, 0f, 140f, 28f);
            _wrap.Children.Add(_entry);
        }

        public override void Layout()
        {
            // The wrap spans the box's width at its own height; the box then reports the wrap's
            // height, never less than 40.
            _wrap.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, _wrap.Bounds.Height));
            base.Layout();
            // At least 40 tall so an empty field keeps a one-line input height.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, Math.Max(40f, _wrap.Bounds.Height)));
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            var enabled = IsEffectivelyEnabled;
            var radius = theme.CornerRadius.Medium;
            using (var paint = new SKPaint { Color = enabled ? theme.Color.AppBackground : theme.Color.ControlDisabled, IsAntialias = true })
            {
                canvas.DrawRoundRect(Bounds, radius, radius, paint);
                paint.Style = SKPaintStyle.Stroke;
                // Same weight as every other bordered input; only focus reads thicker.
                paint.StrokeWidth = _entry.IsFocused ? 2f : 1.5f;
                paint.Color = !enabled ? theme.Color.BorderDisabled
                    : _entry.IsFocused ? theme.Color.Accent
                    : IsHovered ? theme.Color.AccentHover
                    : theme.Color.Border;
                canvas.DrawRoundRect(Bounds, radius, radius, paint);
            }
        }

        /// <summary>The in-box entry: no chrome of its own, routes Enter/comma/backspace to the owner.</summary>
        private sealed class InlineEntry : TextBox
        {
            public InlineEntry(TokenBox owner) => _owner = owner;
            protected override bool DrawChrome => false;

            protected internal override bool OnKeyDown(KeyEvent e)
            {
                if (e.Key == Key.Enter)
                {
                    _owner.AddToken(Text);
                    // Text is cleared even when AddToken rejects it as empty or duplicate.
                    Text = "";
                    return true;
                }
                if (e.Key == Key.Backspace && Text.Length == 0)
                {
                    _owner.RemoveLast();
                    return true;
                }
                return base.OnKeyDown(e);
            }

            protected internal override void OnTextInput(char c)
            {
                // Commas and semicolons commit the token and are never typed into it.
                if (c is ',' or ';')
                {
                    _owner.AddToken(Text);
                    Text = "";
                    return;
                }
                base.OnTextInput(c);
            }

            private readonly TokenBox _owner;
        }

        private readonly WrapPanel _wrap;
        private readonly InlineEntry _entry;
        private bool _allowsEntry = true;
    }
}
