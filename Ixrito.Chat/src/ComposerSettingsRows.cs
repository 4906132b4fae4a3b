using Ixrito;

namespace Ixrito.Chat;

/// <summary>
/// Helpers for the composer settings' command rows.
/// </summary>
    public static class ComposerSettingsRows
    {
        /// <summary>The commands a session is allowed to use; every other command is refused.</summary>
        public static IReadOnlyList<string> AllowList(IEnumerable<SlashCommandRow> rows) =>
            rows.Where(r => r.IsChecked).Select(r => r.Command.Name).ToArray();

    }

    public sealed class GroundingCorpusRow : UiElement
    {
        public GroundingCorpusRow(GroundingCorpus corpus) => Corpus = corpus;

        public GroundingCorpus Corpus { get; }

        protected override void OnDraw(SkiaSharp.SKCanvas canvas)
        {
            var theme = Theme.Current;
            using var nameFont = theme.Typography.Font(13f);
            using var detailFont = theme.Typography.Font(11.5f);
            using var paint = new SkiaSharp.SKPaint { IsAntialias = true, Color = theme.Color.TextMuted };
            Ixrito.IconRenderer.Draw(canvas, Corpus.Glyph,
                new SkiaSharp.SKRect(Bounds.Left, Bounds.MidY - 8f, Bounds.Left + 16f, Bounds.MidY + 8f),
                theme.Color.TextMuted);
            paint.Color = theme.Color.Text;
            // The offset of 0.35 × font size lowers the baseline so the text sits roughly centred
            // on MidY. The name starts 26 px in, clear of the 16 px icon.
            canvas.DrawText(Corpus.Name, Bounds.Left + 26f, Bounds.MidY + nameFont.Size * 0.35f, SkiaSharp.SKTextAlign.Left, nameFont, paint);
            paint.Color = theme.Color.TextMuted;
            canvas.DrawText(Corpus.Size, Bounds.Right, Bounds.MidY + detailFont.Size * 0.35f, SkiaSharp.SKTextAlign.Right, detailFont, paint);
        }
    }

    /// <summary>A status dot, then an optional lead in the dot's colour and muted text.</summary>
    public sealed class StatusLine : UiElement
    {
        protected override void OnDraw(SkiaSharp.SKCanvas canvas)
        {
            var theme = Theme.Current;
            // The dot turns to the pass colour only when IsGood is set. Otherwise it stays muted.
            var dot = IsGood ? theme.Color.StatusPassText : theme.Color.TextMuted;
            using var font = theme.Typography.Font(FontSize);
            using var paint = new SkiaSharp.SKPaint { IsAntialias = true, Color = dot };
            var baseline = Bounds.MidY + font.Size * 0.35f;
            canvas.DrawCircle(Bounds.Left + 4f, Bounds.MidY, 3.5f, paint);
            var x = Bounds.Left + 14f;
            // The lead is drawn in the dot's colour, and the text follows after one space's width.
            if (Lead.Length > 0)
            {
                canvas.DrawText(Lead, x, baseline, SkiaSharp.SKTextAlign.Left, font, paint);
                x += font.MeasureText(Lead) + font.MeasureText(" ");
            }
            paint.Color = theme.Color.TextMuted;
            canvas.DrawText(Text, x, baseline, SkiaSharp.SKTextAlign.Left, font, paint);
        }

        public string Text { get; set; } = "";
        public string Lead { get; set; } = "";
        public float FontSize { get; set; } = 12f;
        public bool IsGood { get; set; }
    }

    /// <summary>What sync covers, what it never touches, and how a connection string is shown.</summary>
    public static class DataSyncPolicy
    {
        /// <summary>What sync covers.</summary>
        public static readonly IReadOnlyList<string> Synced = ["transcripts", "staged prompts", "agent definitions"];
        public static readonly IReadOnlyList<string> NeverSynced = ["API keys", "the DocumentDB connection string", "linked-folder contents"];

        public static string SyncCaption =>
            $"Sync covers {Join(Synced)}. Never synced: {Join(NeverSynced)}.";

        /// <summary>
        /// Three items give "a, b and c", one item gives itself, and an empty list gives "".
        /// </summary>
        private static string Join(IReadOnlyList<string> items) => items.Count > 1
            ? string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1]
            : string.Concat(items);

        /// <summary>
        /// The connection string with its secret removed, for display: the endpoint or
        /// server, the account segment a connection string carries, and the container, so
        /// the user can tell one store from another without reading the key on the screen.
        /// </summary>
        public static string Mask(string connection)
        {
            if (string.IsNullOrWhiteSpace(connection)) return "";
            var trimmed = connection.Trim();

            var schemeAt = trimmed.IndexOf("://", StringComparison.Ordinal);
            var pairAt = trimmed.IndexOf('=');

            // The key=value form is chosen only when an '=' comes before any "://", so a URL whose
            // query holds '=' still takes the URL branch below.
            if (pairAt >= 0 && (schemeAt < 0 || pairAt < schemeAt))
            {
                foreach (var part in trimmed.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var split = part.IndexOf('=');
                    if (split <= 0) continue;
                    var key = part[..split].Trim();
                    if (key.Equals("AccountEndpoint", StringComparison.OrdinalIgnoreCase) ||
                        key.Equals("Server", StringComparison.OrdinalIgnoreCase) ||
                        key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                    {
                        var value = Mask(part[(split + 1)..].Trim().TrimEnd('/'));
                        return value.Length > 0 ? $"{key}={value};…" : "…";
                    }
                }
                return "…";
            }

            var scheme = schemeAt;
            // Reached with no "://" at all, or with it at the very start. Without a scheme there
            // is no host to show, so everything is hidden.
            if (scheme <= 0) return "…";

            var head = trimmed[..scheme];
            var rest = trimmed[(scheme + 3)..];

            // Everything before the last '@' is taken as credentials and hidden, even when
            // a password holds '/', '?' or '#'.
            var at = rest.LastIndexOf('@');
            var prefix = at < 0 ? "" : "…@";
            var authority = at < 0 ? rest : rest[(at + 1)..];
            var end = authority.IndexOfAny(['/', '?', '#']);
            var host = end < 0 ? authority : authority[..end];
            var path = end < 0 ? "" : authority[end..];
            if (host.Length == 0) return "…";

            var fragment = "";
            var fragmentAt = path.IndexOf('#');
            if (fragmentAt >= 0) { fragment = "#…"; path = path[..fragmentAt]; }

            var query = "";
            var queryAt = path.IndexOf('?');
            if (queryAt >= 0)
            {
                // Only the first query key is shown; its value and the rest are hidden.
                var first = path[(queryAt + 1)..].Split('&')[0].Split('=')[0];
                query = first.Length > 0 ? $"?{first}=…&…" : "?…";
                path = path[..queryAt];
            }

            return $"{head}://{prefix}{host}{path}{query}{fragment}";
        }
    }

    /// <summary>
    /// A button that stays down while it is held: pressing starts something and
    /// releasing it ends it. Used for push to talk.
    /// </summary>
    public sealed class HoldButton : Button
    {
        public event Action? Pressed;
        public event Action? Released;

        protected override void OnPointerDown(PointerEvent e)
        {
            base.OnPointerDown(e);
            // Pressed fires only for the left button and only while enabled.
            if (e.Button == PointerButton.Left && IsEffectivelyEnabled)
                Pressed?.Invoke();
        }

        protected override void OnPointerUp(PointerEvent e)
        {
            base.OnPointerUp(e);
            // Released fires for any left release, even while disabled, so a hold that began
            // before the button was disabled still ends. A listener may therefore see Released
            // without a matching Pressed.
            if (e.Button == PointerButton.Left)
                Released?.Invoke();
        }
    }
