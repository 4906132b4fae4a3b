namespace Ixrito;

using SkiaSharp;

using System;

using System.Collections.Generic;

using System.ComponentModel;

public static class Theme
{
    /// <summary>The active theme — a single static the controls read when the app has not assigned theme objects.</summary>
    public static ThemeData Current
    {
        get => _current;
        set
        {
            // The null check runs before the event, so subscribers never receive a null theme and
            // a rejected assignment raises nothing.
            _current = value ?? throw new ArgumentNullException(nameof(value));
            // Raised synchronously on the setter's thread, after _current already holds the new
            // value, so a handler that reads Current sees the theme it was passed.
            ThemeChanged?.Invoke(value);
        }
    }

    /// <summary>Raised after <see cref="Current"/> changes, so scenes can refresh cached palettes.</summary>
    public static event Action<ThemeData>? ThemeChanged;

    /// <summary>
    /// Set the global theme for a scene and return the previous one for <see cref="PopOverride"/> — the scoped install a
    /// rendering scene wraps its whole draw in. Deliberately does NOT fire <see cref="ThemeChanged"/>, which would refresh
    /// cached palettes: the scene renders in the requested theme only.
    /// </summary>
    public static ThemeData PushOverride(ThemeData theme)
    {
        // Captured before the assignment so the caller can hand it back to PopOverride; if theme
        // is null the throw happens before _current changes, so a failed push leaves the global
        // theme untouched.
        ThemeData previous = _current;
        _current = theme ?? throw new ArgumentNullException(nameof(theme));
        return previous;
    }

    /// <summary>Restore the theme <see cref="PushOverride"/> returned.</summary>
    public static void PopOverride(ThemeData previous) => _current = previous ?? throw new ArgumentNullException(nameof(previous));

    /// <summary>
    /// Initialized with the dark palette, so Current is never null, even before any assignment.
    /// </summary>
    static ThemeData _current = ThemeData.Dark();
}

public sealed class ThemeData
{
    /// <summary>
    /// Dark is the all-defaults instance, so the dark palette lives in the property initializers of
    /// ColorTokens and the other token classes.
    /// </summary>
    public static ThemeData Dark() => new();

    /// <summary>
    /// Replaces only the color and shadow tokens and sets IsLight; typography, radii, spacing,
    /// motion and interaction keep the same defaults as Dark.
    /// </summary>
    public static ThemeData Light() => new()
    {
        Color = ColorTokens.Light(),
        Shadow = ShadowTokens.Light(),
        IsLight = true,
    };

    [Description("True for the light family — code-palette hues swap on it (delta 11a).")]
    public bool IsLight { get; set; }

    [Description("Semantic color tokens; controls resolve their null color properties against these at draw time.")]
    public ColorTokens Color { get; set; } = new();
    [Description("Typefaces and the font-size ramp.")]
    public TypographyTokens Typography { get; set; } = new();
    [Description("Corner radius ramp (reference values; control CornerRadius properties hold their own defaults).")]
    public CornerRadiusTokens CornerRadius { get; set; } = new();
    [Description("Spacing ramp on a 4px-ish grid (reference values for layouts).")]
    public SpacingTokens Spacing { get; set; } = new();
    [Description("Elevation shadow tokens for overlays.")]
    public ShadowTokens Shadow { get; set; } = new();
    [Description("Animation durations used by state fades and entrance animations.")]
    public MotionTokens Motion { get; set; } = new();

    [Description("Interaction behavior: state-layer hover/press (Material style) vs discrete hover colors (Fluent style), and easing selection.")]
    public InteractionTokens Interaction { get; set; } = new();
}

public sealed class ColorTokens
{
    /// <summary>
    /// Overrides only the listed colors; any color not set here would keep its dark default, so a
    /// new color property also needs a light value here.
    /// </summary>
    public static ColorTokens Light() => new()
    {
        AppBackground = SKColor.Parse("#F5F5F7"),
        Surface = SKColors.White,
        SurfaceHover = SKColor.Parse("#F2F2F4"),
        SurfacePressed = SKColor.Parse("#E9E9EC"),
        ControlDisabled = SKColor.Parse("#F0F0F2"),
        Border = SKColor.Parse("#D9D9DE"),
        BorderDisabled = SKColor.Parse("#E8E8EB"),
        Text = SKColor.Parse("#1A1C1F"),
        TextMuted = SKColor.Parse("#60646C"),
        TextDisabled = SKColor.Parse("#A9ACB2"),
        TextOnAccent = SKColors.White,
        Accent = SKColor.Parse("#2F66E0"),
        AccentText = SKColor.Parse("#2F66E0"),
        AccentHover = SKColor.Parse("#2A5BC9"),
        AccentPressed = SKColor.Parse("#2450B0"),
        AccentDisabled = SKColor.Parse("#B9CDF5"),
        TrackBackground = SKColor.Parse("#C8C9D0"),
        ThumbFill = SKColors.White,
        Selection = SKColor.Parse("#552F66E0"),
        Backdrop = SKColor.Parse("#55000000"),
        StatusPass = SKColor.Parse("#2F8A3B"),
        StatusPassText = SKColor.Parse("#2F8A3B"),
        StatusWarnText = SKColor.Parse("#A06800"),
        StatusFail = SKColor.Parse("#C43D3D"),
        StatusNew = SKColor.Parse("#B0791F"),
        StatusMismatch = SKColor.Parse("#7A5CC0"),
    };

    [Description("Window/scene background and input field fills.")]
    public SKColor AppBackground { get; set; } = SKColor.Parse("#1E1F22");
    [Description("Cards, popups, bars, and field surfaces.")]
    public SKColor Surface { get; set; } = SKColor.Parse("#2B2D31");
    [Description("Hover fill for surface-colored controls and rows.")]
    public SKColor SurfaceHover { get; set; } = SKColor.Parse("#3A3D42");
    [Description("Pressed fill for surface-colored controls and rows.")]
    public SKColor SurfacePressed { get; set; } = SKColor.Parse("#45484F");
    [Description("Fill for disabled controls.")]
    public SKColor ControlDisabled { get; set; } = SKColor.Parse("#25262A");
    [Description("Standard outline color.")]
    public SKColor Border { get; set; } = SKColor.Parse("#43464C");
    [Description("Outline color for disabled controls.")]
    public SKColor BorderDisabled { get; set; } = SKColor.Parse("#33353A");
    [Description("Primary text.")]
    public SKColor Text { get; set; } = SKColors.White;
    [Description("Secondary text: placeholders, captions, shortcuts.")]
    public SKColor TextMuted { get; set; } = SKColor.Parse("#B8BCC2");
    [Description("Text on disabled controls and disabled menu items.")]
    public SKColor TextDisabled { get; set; } = SKColor.Parse("#686C74");
    [Description("Text drawn on accent-filled surfaces (primary buttons, selected rows).")]
    public SKColor TextOnAccent { get; set; } = SKColors.White;
    [Description("Brand accent: primary buttons, selection, focus.")]
    public SKColor Accent { get; set; } = SKColor.Parse("#3574F0");
    [Description("Accent AS TEXT on this theme's surfaces — links, info glyphs, selected-item glyphs. Promoted from the design convention 2026-08-04: Accent-as-fill is borderline to read as text on dark surfaces, so the designs lightened it before it had a name.")]
    public SKColor AccentText { get; set; } = SKColor.Parse("#7BA5F5");
    [Description("Accent hover state (lighter in dark theme, darker in light).")]
    public SKColor AccentHover { get; set; } = SKColor.Parse("#4A82F2");
    [Description("Accent pressed state.")]
    public SKColor AccentPressed { get; set; } = SKColor.Parse("#2B62D4");
    [Description("Accent surfaces on disabled controls (e.g. a disabled checked CheckBox).")]
    public SKColor AccentDisabled { get; set; } = SKColor.Parse("#2E3D63");
    [Description("Slider/progress track fill.")]
    public SKColor TrackBackground { get; set; } = SKColor.Parse("#43464C");
    [Description("Slider thumb and toggle knob fill.")]
    public SKColor ThumbFill { get; set; } = SKColors.White;
    [Description("Translucent text-selection fill (carries alpha).")]
    public SKColor Selection { get; set; } = SKColor.Parse("#603574F0");
    [Description("Translucent dim drawn behind modal dialogs (carries alpha).")]
    public SKColor Backdrop { get; set; } = SKColor.Parse("#88000000");

    [Description("Semantic status — pass/success. Status only, never chrome (QA/diagnostic surfaces).")]
    public SKColor StatusPass { get; set; } = SKColor.Parse("#499C54");
    [Description("Success AS TEXT/GLYPH on this theme's surfaces — status dots, drawn checkmarks, healthy chips. Promoted from the design convention 2026-08-04 (the designs' softer green where a StatusPass fill would glare).")]
    public SKColor StatusPassText { get; set; } = SKColor.Parse("#7FBE89");
    [Description("Warning AS TEXT/GLYPH on this theme's surfaces — status dots, warning chips. The sibling of StatusPassText.")]
    public SKColor StatusWarnText { get; set; } = SKColor.Parse("#E0A800");
    [Description("Semantic status — fail/error. Status only, never chrome.")]
    public SKColor StatusFail { get; set; } = SKColor.Parse("#DB5C5C");
    [Description("Semantic status — new / unreviewed. Status only, never chrome.")]
    public SKColor StatusNew { get; set; } = SKColor.Parse("#D9A343");
    [Description("Semantic status — size/shape mismatch. Status only, never chrome.")]
    public SKColor StatusMismatch { get; set; } = SKColor.Parse("#9A7BD4");
}

/// <summary>
/// Where the toolkit resolves a font family name to a typeface. Platform consumers plug in system font APIs through the
/// hooks; consumers that ship their own typefaces (an image asset, an embedded font) set
/// <see cref="TypographyTokens.Typeface"/> / <see cref="TypographyTokens.MonoTypeface"/> directly instead.
/// </summary>
public static class FontDefaults
{
    /// <summary>
    /// Resolve the first candidate family name the platform actually has, else the framework default. Exact-or-nothing per
    /// candidate — a fallback substituting a different family is indistinguishable from a miss.
    /// </summary>
    internal static SKTypeface Resolve(IReadOnlyList<string> candidates,  SKFontStyle style)
    {
        // Candidates are tried in list order and the first exact family match wins; an empty list
        // goes straight to the framework default.
        foreach (string family in candidates)
        {
            SKTypeface? candidate = SKTypeface.FromFamilyName(family, style);
            // FromFamilyName can hand back a substitute family for a name the platform lacks, so
            // only a case-insensitive match on FamilyName counts as found; anything else moves on
            // to the next candidate.
            if (candidate != null && string.Equals(
                    candidate.FamilyName, family, StringComparison.OrdinalIgnoreCase))
                return candidate;
        }

        // Reached when no candidate matched exactly, including when the list is empty.
        return SKTypeface.Default;
    }

    /// <summary>
    /// The family names <see cref="Ui"/> and its companions resolve through, in preference order, per platform.
    /// </summary>
    public static IReadOnlyList<string> UiFamilies { get; set; } =
        OperatingSystem.IsWindows()
            ? ["Segoe UI", "Segoe UI Variable Display", "Segoe UI Variable Text", "Segoe UI Variable Small"]
            : OperatingSystem.IsMacOS()
                ? ["SF Pro", "SF Pro Text", "SF NS", ".AppleSystemUIFont", "Helvetica Neue", "Helvetica", "Arial"]
                : ["Inter", ".SF NS", "system-ui", "Noto Sans", "Ubuntu", "DejaVu Sans", "Liberation Sans", "Arial"];

    /// <summary>
    /// Resolve a regular-weight UI typeface. The default resolves the UI stack and falls back to the
    /// framework default typeface if none resolve.
    /// </summary>
    public static Func<SKTypeface> Ui { get; set; } = () => Resolve(UiFamilies, SKFontStyle.Normal);

    /// <summary>Resolve a bold UI typeface (the default mirrors <see cref="Ui"/>).</summary>
    public static Func<SKTypeface> UiBold { get; set; } = () => Resolve(UiFamilies, SKFontStyle.Bold);

    /// <summary>Resolve a semibold (600) UI typeface — the designs' medium emphasis and selected
    /// segments. The real weight, not a synthesized bold-ish and not an italic.</summary>
    public static Func<SKTypeface> UiSemiBold { get; set; } = () => Resolve(UiFamilies,
        new SKFontStyle(SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright));

    /// <summary>Monospace typeface: the first fixed-pitch family that resolves, else the UI typeface.</summary>
    public static Func<SKTypeface> Mono { get; set; } = () =>
    {
        // Order is preference: the first family that both resolves and reports fixed pitch is
        // used. A proportional substitute for a missing name fails the IsFixedPitch test and is
        // skipped.
        string[] families = ["Menlo", "Consolas", "Cascadia Mono", "DejaVu Sans Mono", "Liberation Mono",
            "Noto Sans Mono", "Ubuntu Mono", "monospace", "Courier New"];
        foreach (string family in families)
        {
            SKTypeface? candidate = SKTypeface.FromFamilyName(family);
            if (candidate != null && candidate.IsFixedPitch)
                return candidate;
        }

        // Falls back to the UI hook as it is currently assigned, so a replaced Ui delegate also
        // decides the monospace fallback.
        return Ui();
    };

    /// <summary>Resolve an italic (regular weight, italic slant) typeface — the designs' body italic:
    /// <c>font-style:italic</c> on chat/markdown text. Falls back to the framework default face when none resolve.</summary>
    public static Func<SKTypeface> UiItalic { get; set; } = () => Resolve(UiFamilies, SKFontStyle.Italic);

    /// <summary>Resolve a bold italic typeface (the designs' labelled-value <c>strong em</c>).</summary>
    public static Func<SKTypeface> UiBoldItalic { get; set; } = () => Resolve(UiFamilies, SKFontStyle.BoldItalic);
}

public sealed class TypographyTokens
{
    /// <summary>
    /// Apply the rasterization tokens (subpixel positioning, hinting, edging) to a font the toolkit builds for text.
    /// </summary>
    SKFont Configure(SKFont font)
    {
        // Every toolkit text font passes through here, so changing these three tokens changes the
        // rasterization of all text except IconFont output.
        font.Subpixel = Subpixel;
        font.Hinting = Hinting;
        font.Edging = Edging;
        return font;
    }

    /// <summary>A regular-weight UI font of the given size, tokenized rasterization.</summary>
    public SKFont Font(float size) => Configure(new SKFont(Typeface, size * FontScale));

    /// <summary>A bold-weight UI font of the given size, tokenized rasterization.</summary>
    public SKFont BoldFont(float size) => Configure(new SKFont(BoldTypeface, size * FontScale));

    /// <summary>A monospace font of the given size, tokenized rasterization.</summary>
    public SKFont MonoFont(float size) => Configure(new SKFont(MonoTypeface, size * FontScale));

    /// <summary>A semibold (weight 600) UI font at the given size (the designs' selected segments and small emphasis),
    /// tokenized rasterization.</summary>
    public SKFont SemiBoldFont(float size) => Configure(new SKFont(SemiBoldTypeface, size * FontScale));

    /// <summary>An italic UI font at the given size (inline emphasis), tokenized rasterization.</summary>
    public SKFont ItalicFont(float size) => Configure(new SKFont(ItalicTypeface, size * FontScale));

    /// <summary>A bold italic UI font at the given size (inline strong emphasis), tokenized rasterization.</summary>
    public SKFont BoldItalicFont(float size) => Configure(new SKFont(BoldItalicTypeface, size * FontScale));

    /// <summary>A text font for an explicit typeface at the exact given size (not scaled by <see cref="FontScale"/>),
    /// tokenized rasterization.</summary>
    public SKFont TextFont(SKTypeface typeface, float size) => Configure(new SKFont(typeface, size));

    /// <summary>An icon font for an explicit typeface at the exact given size, with the library's own rasterization
    /// defaults.</summary>
    public SKFont IconFont(SKTypeface typeface, float size) => new SKFont(typeface, size);

    [Description("Default UI typeface (regular weight).")]
    public SKTypeface Typeface { get; set; } = FontDefaults.Ui();
    [Description("Bold companion of the UI typeface — the weight hierarchy the designs use (titles, card headers, emphasis). Falls back to the regular face when the family has no bold.")]
    public SKTypeface BoldTypeface { get; set; } = FontDefaults.UiBold();
    [Description("Monospace typeface for code-like text.")]
    public SKTypeface MonoTypeface { get; set; } = FontDefaults.Mono();
    [Description("Semibold (weight 600) companion of the UI typeface — the designs' selected-segment and weight-600 emphasis. A real step between regular and bold, not a rounding of either.")]
    public SKTypeface SemiBoldTypeface { get; set; } = FontDefaults.UiSemiBold();
    [Description("Italic companion of the UI typeface — inline emphasis in rich text. Falls back to the regular face when the family has no italic.")]
    public SKTypeface ItalicTypeface { get; set; } = FontDefaults.UiItalic();
    [Description("Bold-italic companion of the UI typeface — nested emphasis in rich text.")]
    public SKTypeface BoldItalicTypeface { get; set; } = FontDefaults.UiBoldItalic();

    [Description("Global multiplier applied to every font size the toolkit draws (1.0 default; 0.8–1.3 sensible).")]
    public float FontScale { get; set; } = 1f;

    [Description("Subpixel glyph positioning. False (SkiaSharp's default, and what the toolkit silently used until AB#2846) snaps every glyph to a whole pixel, so the gap between letters varies with where each one lands. True places them on fractional positions: same total advance, evenly distributed.")]
    public bool Subpixel { get; set; } = true;

    [Description("Glyph hinting. Left at SkiaSharp's default; a token so it is a decision rather than an accident.")]
    public SKFontHinting Hinting { get; set; } = SKFontHinting.Normal;

    [Description("Glyph edge treatment. Left at SkiaSharp's default; a token for the same reason as Hinting.")]
    public SKFontEdging Edging { get; set; } = SKFontEdging.Antialias;

    [Description("12 — captions, status text.")]
    public float Caption { get; set; } = 12f;
    [Description("13 — interactive control text (buttons, inputs, dropdowns, list rows). The consistent default across the UI.")]
    public float Control { get; set; } = 13f;
    [Description("14 — standard body text.")]
    public float Body { get; set; } = 14f;
    [Description("16 — emphasized body text.")]
    public float BodyLarge { get; set; } = 16f;
    [Description("20 — section headings.")]
    public float Subtitle { get; set; } = 20f;
    [Description("24 — page titles.")]
    public float Title { get; set; } = 24f;
    [Description("32 — hero titles.")]
    public float TitleLarge { get; set; } = 32f;
}

public sealed class CornerRadiusTokens
{
    [Description("0 — square.")]
    public float None { get; set; }
    [Description("4 — checkboxes, small chips.")]
    public float Small { get; set; } = 4f;
    [Description("6 — buttons, fields, segments (tightened to match the design's crisper corners).")]
    public float Medium { get; set; } = 6f;
    [Description("10 — dialogs, large surfaces.")]
    public float Large { get; set; } = 10f;
    /// <summary>
    /// A pill-shaped button uses a large value such as 999, which is clamped to half the button
    /// height.
    /// </summary>
    [Description("Button corner radius; large values (999) mean pill-shaped (clamped to half the button height).")]
    public float Button { get; set; } = 6f;
}

public sealed class InteractionTokens
{
    [Description("When true, hover/press are translucent overlays of the content color (Material state layers); when false, discrete SurfaceHover/Pressed colors (Fluent).")]
    public bool StateLayers { get; set; } = false;

    [Description("Overlay strength for hover when StateLayers is on (Material: 0.08).")]
    public float HoverLayerOpacity { get; set; } = 0.08f;

    [Description("Additional overlay strength for press when StateLayers is on (Material: 0.12).")]
    public float PressLayerOpacity { get; set; } = 0.12f;

    [Description("Easing curve family used by popup/dialog entrance animations.")]
    public EasingStyle Easing { get; set; }

    /// <summary>Hover fill for a control whose rest color is <paramref name="rest"/> and surface/content color is <paramref name="content"/>.</summary>
    public SKColor HoverColor(SKColor rest, SKColor content, SKColor discreteHover)
    {
        // With state layers off, rest and content are ignored and the caller's discrete color is
        // returned unchanged.
        if (!StateLayers)
            return discreteHover;
        // Blends rest toward content by HoverLayerOpacity; with the default 0.08, a black rest
        // color under white content moves 8% of the way to white.
        return Animation.Lerp(rest, content, HoverLayerOpacity);
    }

    /// <summary>Pressed-state fill (hover layer plus the press layer when state layers are on).</summary>
    public SKColor PressColor(SKColor rest, SKColor content, SKColor discretePress)
    {
        if (!StateLayers)
            return discretePress;
        // The two opacities are added, so the press overlay always includes the hover layer; with
        // the defaults that is 0.08 + 0.12 = 0.20 toward content. Keep the sum at or below 1 to
        // stay between rest and content.
        return Animation.Lerp(rest, content, HoverLayerOpacity + PressLayerOpacity);
    }
}

public sealed class SpacingTokens
{
    [Description("2px.")]
    public float XS { get; set; } = 2f;
    [Description("4px.")]
    public float S { get; set; } = 4f;
    [Description("8px.")]
    public float M { get; set; } = 8f;
    [Description("12px.")]
    public float L { get; set; } = 12f;
    [Description("16px.")]
    public float XL { get; set; } = 16f;
    [Description("24px.")]
    public float XXL { get; set; } = 24f;
}

public sealed class MotionTokens
{
    [Description("0.10s — the quickest step: hover and pressed state fades.")]
    public float FastSeconds { get; set; } = 0.1f;
    [Description("0.18s — popup and menu entrances, toggle knob travel, pane travel.")]
    public float NormalSeconds { get; set; } = 0.18f;
    [Description("0.25s — dialog entrances.")]
    public float SlowSeconds { get; set; } = 0.25f;
    [Description("0.60s — long travel across a surface: chart entrance sweeps.")]
    public float SweepSeconds { get; set; } = 0.6f;

    [Description("Override for hover/pressed state fades; null follows FastSeconds.")]
    public float? StateChangeSeconds { get; set; }
    [Description("Override for popups — menus, flyouts, toasts, dropdowns; null follows NormalSeconds.")]
    public float? MenuSeconds { get; set; }
    [Description("Override for pane expand/collapse — expanders, split panes, nav panes; null follows NormalSeconds.")]
    public float? PaneSeconds { get; set; }
    [Description("Override for dialog entrances; null follows SlowSeconds.")]
    public float? DialogSeconds { get; set; }

    // Effective durations — the concrete seconds animations run for, after the per-kind defaults above.
    public float StateChange => this.StateChangeSeconds ?? this.FastSeconds;
    /// <summary>
    /// Falls back to NormalSeconds whenever MenuSeconds is null, so setting NormalSeconds alone
    /// retimes menus and panes together; an explicit override of zero is kept as zero rather than
    /// treated as unset.
    /// </summary>
    public float Menu => this.MenuSeconds ?? this.NormalSeconds;
    public float Pane => this.PaneSeconds ?? this.NormalSeconds;
    public float Dialog => this.DialogSeconds ?? this.SlowSeconds;

    /// <summary>
    /// Zeroes only the base durations and leaves every override null, so all four effective kinds
    /// resolve to zero and IsReduced is true for the returned instance.
    /// </summary>
    public static MotionTokens None() => new()
    {
        FastSeconds = 0,
        NormalSeconds = 0,
        SlowSeconds = 0,
        SweepSeconds = 0,
    };

    // True only when every kind, overrides included, runs for zero seconds.
    public bool IsReduced => this.StateChange <= 0f && this.Menu <= 0f && this.Pane <= 0f && this.Dialog <= 0f && this.SweepSeconds <= 0f;
}
