/*
 * Turns themes into indented JSON and back, and supplies the preset families the gallery offers:
 * five built-in families plus user presets stored as one JSON file each in a configurable
 * directory. Serialization walks each token group by reflection over its public, writable
 * properties. Deserialization applies such maps onto a fresh Dark base, so any field that is
 * absent or malformed keeps the Dark value. ThemePresets.All, SaveCustom and DeleteCustom all go
 * through ThemeJson and the name-to-file mapping in PathFor. A user file only becomes a preset if
 * it has a non-empty string Name.
 */
namespace Ixrito;

using System.Text.Json;
using System.ComponentModel;

/// <summary>One preset family — a factory for its dark variant and one for its light variant.</summary>
/// <param name="name">Display name of the preset family.</param>
/// <param name="dark">Factory for the dark variant.</param>
/// <param name="light">Factory for the light variant.</param>
/// <param name="isBuiltIn">Built-in presets ship with the toolkit and cannot be deleted.</param>
public sealed class ThemePreset(
  string name,
  Func<ThemeData> dark,
  Func<ThemeData> light,
  bool isBuiltIn)
{
  [Description("Display name of the preset family.")]
  public string Name { get; } = name;
  [Description("Factory for the dark variant.")]
  public Func<ThemeData> CreateDark { get; } = dark;
  [Description("Factory for the light variant.")]
  public Func<ThemeData> CreateLight { get; } = light;
  [Description("Built-in presets ship with the toolkit and cannot be deleted.")]
  public bool IsBuiltIn { get; } = isBuiltIn;
}

/// <summary>
/// JSON serialization for themes, and the single canonical reflection walk over token groups —
/// so the serialized shape always matches the theme's real fields.
/// </summary>
public static class ThemeJson
{
  /// <summary>
  /// Public instance properties, including inherited public ones, are walked; static and non-public
  /// members never appear in the JSON.
  /// </summary>
  private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;

  /// <summary>
  /// The output is a dictionary built by BuildDict, so the JSON shape follows the token groups'
  /// properties rather than ThemeData's own layout.
  /// </summary>
  public static string Serialize(ThemeData theme) => JsonSerializer.Serialize(BuildDict(theme), new JsonSerializerOptions { WriteIndented = true });

  public static ThemeData Deserialize(string json)
  {
    // The parsed document is disposed when this method returns. That is fine because FromElement
    // copies every value into a new ThemeData before then.
    using var doc = JsonDocument.Parse(json);
    return FromElement(doc.RootElement);
  }

  /// <summary>
  /// A preset file is an object with Name, Dark and Light keys, where Dark and Light use the same
  /// group layout as Serialize. TryDeserializePreset reads exactly this shape back.
  /// </summary>
  public static string SerializePreset(string name, ThemeData dark, ThemeData light)
    => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
      ["Name"] = name, ["Dark"] = BuildDict(dark), ["Light"] = BuildDict(light)
    }, new JsonSerializerOptions { WriteIndented = true });

  public static bool TryDeserializePreset(string json, out ThemePreset? preset)
  {
    // The out value is cleared first, so every false return leaves it null.
    preset = null;
    try
    {
      using var doc = JsonDocument.Parse(json);
      var root = doc.RootElement;
      // A missing, non-string or empty Name rejects the whole file; a non-string Name makes
      // GetString throw InvalidOperationException, which the catch below also handles.
      if (!root.TryGetProperty("Name", out var n) || n.GetString() is not { Length: > 0 } name) return false;
      // A file without a Dark section gets the stock dark theme, and one without a Light section
      // gets the stock light theme. A section that is present but partial is still filled from the
      // Dark base inside FromElement.
      var dark = root.TryGetProperty("Dark", out var d) ? FromElement(d) : ThemeData.Dark();
      var light = root.TryGetProperty("Light", out var l) ? FromElement(l) : ThemeData.Light();
      // Each factory returns the same captured instance on every call, whereas the built-in
      // factories build a new ThemeData each time.
      preset = new ThemePreset(name, () => dark, () => light, isBuiltIn: false);
      return true;
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return false; }
  }

  /// <summary>The single token walk: groups in a fixed order, one nested map per property type.</summary>
  private static Dictionary<string, object?> BuildDict(ThemeData theme) => new()
  {
    ["Color"] = Group(theme.Color),
    ["Typography"] = Group(theme.Typography),
    ["CornerRadius"] = Group(theme.CornerRadius),
    ["Spacing"] = Group(theme.Spacing),
    ["Motion"] = Group(theme.Motion),
    ["Interaction"] = Group(theme.Interaction),
    ["Shadow"] = new Dictionary<string, object?>
    {
      ["Rest"] = Shadow(theme.Shadow.Rest), ["Tooltip"] = Shadow(theme.Shadow.Tooltip),
      ["Flyout"] = Shadow(theme.Shadow.Flyout), ["Dialog"] = Shadow(theme.Shadow.Dialog)
    },
  };

  /// <summary>
  /// The method only writes groups that are present in the JSON, and keys it doesn't recognise are
  /// ignored. This means a file written by an older or newer property set still loads.
  /// </summary>
  private static ThemeData FromElement(JsonElement root)
  {
    // The base is always Dark, even when the element is a preset's Light section. A light file
    // that omits a colour therefore ends up with the dark value for it.
    var theme = ThemeData.Dark(); // missing fields fall back to the Dark base
    ApplyGroup(root, "Color", theme.Color);
    ApplyGroup(root, "Typography", theme.Typography);
    ApplyGroup(root, "CornerRadius", theme.CornerRadius);
    ApplyGroup(root, "Spacing", theme.Spacing);
    ApplyGroup(root, "Motion", theme.Motion);
    ApplyGroup(root, "Interaction", theme.Interaction);
    // Shadow is handled by hand because its four entries are ShadowToken values that get replaced
    // whole, not a group of simple properties.
    if (root.TryGetProperty("Shadow", out var shadows))
    {
      theme.Shadow.Rest = ReadShadow(shadows, "Rest", theme.Shadow.Rest);
      theme.Shadow.Tooltip = ReadShadow(shadows, "Tooltip", theme.Shadow.Tooltip);
      theme.Shadow.Flyout = ReadShadow(shadows, "Flyout", theme.Shadow.Flyout);
      theme.Shadow.Dialog = ReadShadow(shadows, "Dialog", theme.Shadow.Dialog);
    }
    return theme;
  }

  /// <summary>Serialize one token group to a name → value map.</summary>
  private static Dictionary<string, object?> Group(object tokens)
  {
    // Only SKColor, float, float?, bool and enum properties are written. A writable property of
    // any other type is left out of the map and is never restored.
    var result = new Dictionary<string, object?>();
    foreach (var prop in tokens.GetType().GetProperties(Flags))
    {
      // Skipping read-only properties keeps the map limited to what ApplyGroup can set back.
      if (!prop.CanWrite) continue; // computed
      var value = prop.GetValue(tokens);
      // Colours are stored as SKColor's string form, which ApplyGroup reads back with
      // SKColor.TryParse.
      if (prop.PropertyType == typeof(SkiaSharp.SKColor)) result[prop.Name] = ((SkiaSharp.SKColor)value!).ToString();
      else if (prop.PropertyType == typeof(float)) result[prop.Name] = (float)value!;
      else if (prop.PropertyType == typeof(float?)) { if (value is float f) result[prop.Name] = f; } // null omitted
      else if (prop.PropertyType == typeof(bool)) result[prop.Name] = (bool)value!;
      else if (prop.PropertyType.IsEnum) result[prop.Name] = value!.ToString();
    }
    return result;
  }

  /// <summary>Apply a name → value map onto a token group; missing or malformed entries are skipped.</summary>
  private static void ApplyGroup(JsonElement root, string name, object tokens)
  {
    // A missing group leaves the whole token object at its base values.
    if (!root.TryGetProperty(name, out var group)) return;
    foreach (var prop in tokens.GetType().GetProperties(Flags))
    {
      // The same writable filter as Group is used, so only properties that Group can emit are
      // looked up.
      if (!prop.CanWrite || !group.TryGetProperty(prop.Name, out var el)) continue;
      // Each branch checks both the property type and the JSON value kind. A value of the wrong
      // kind, for example a string where a float is expected, matches no branch and is skipped
      // silently.
      if (prop.PropertyType == typeof(SkiaSharp.SKColor) && el.ValueKind == JsonValueKind.String
          && SkiaSharp.SKColor.TryParse(el.GetString(), out var color)) prop.SetValue(tokens, color);
      else if (prop.PropertyType == typeof(float) && el.ValueKind == JsonValueKind.Number) prop.SetValue(tokens, el.GetSingle());
      else if (prop.PropertyType == typeof(float?)) // Number = value, Null = cleared, missing = base value
      {
        // This is the only type where JSON null carries meaning: it clears the value. For a
        // non-nullable float, a null is simply ignored.
        if (el.ValueKind == JsonValueKind.Number) prop.SetValue(tokens, (float?)el.GetSingle());
        else if (el.ValueKind == JsonValueKind.Null) prop.SetValue(tokens, null);
      }
      else if (prop.PropertyType == typeof(bool) && el.ValueKind is JsonValueKind.True or JsonValueKind.False) prop.SetValue(tokens, el.GetBoolean());
      else if (prop.PropertyType.IsEnum && el.ValueKind == JsonValueKind.String && Enum.TryParse(prop.PropertyType, el.GetString(), true, out var parsed)) prop.SetValue(tokens, parsed);
    }
  }

  /// <summary>
  /// These five keys are the ones ReadShadow looks up. The colours use the same string form as
  /// Group.
  /// </summary>
  private static Dictionary<string, object?> Shadow(ShadowToken token) => new()
  {
    ["KeyColor"] = token.KeyColor.ToString(), ["KeyOffsetY"] = token.KeyOffsetY,
    ["KeyBlur"] = token.KeyBlur, ["AmbientColor"] = token.AmbientColor.ToString(),
    ["AmbientBlur"] = token.AmbientBlur
  };

  /// <summary>
  /// Each of the five fields falls back on its own. A shadow entry that sets only KeyBlur keeps the
  /// fallback's colours, offset and ambient blur.
  /// </summary>
  private static ShadowToken ReadShadow(JsonElement shadows, string name, ShadowToken fallback)
  {
    if (!shadows.TryGetProperty(name, out var s)) return fallback;
    return new ShadowToken(
      s.TryGetProperty("KeyColor", out var kc) && SkiaSharp.SKColor.TryParse(kc.GetString(), out var keyColor) ? keyColor : fallback.KeyColor,
      s.TryGetProperty("KeyOffsetY", out var oy) ? oy.GetSingle() : fallback.KeyOffsetY,
      s.TryGetProperty("KeyBlur", out var kb) ? kb.GetSingle() : fallback.KeyBlur,
      s.TryGetProperty("AmbientColor", out var ac) && SkiaSharp.SKColor.TryParse(ac.GetString(), out var ambient) ? ambient : fallback.AmbientColor,
      s.TryGetProperty("AmbientBlur", out var ab) ? ab.GetSingle() : fallback.AmbientBlur);
  }
}

/// <summary>The theme presets available to the gallery: the built-ins plus user themes on disk.</summary>
public static class ThemePresets
{
  /// <summary>Directory scanned for user theme presets — apps point this at their own location.</summary>
  public static string CustomDirectory { get; set; } =
    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixrito", "themes");

  /// <summary>
  /// Method groups are passed as factories, so every CreateDark or CreateLight call builds a fresh
  /// theme.
  /// </summary>
  public static ThemePreset JetBrains { get; } = new("JetBrains", isBuiltIn: true, dark: ThemeData.Dark, light: ThemeData.Light);
  public static ThemePreset Fluent { get; } = new("Fluent", isBuiltIn: true, dark: FluentDark, light: FluentLight);
  public static ThemePreset Material { get; } = new("Material", isBuiltIn: true, dark: MaterialDark, light: MaterialLight);
  public static ThemePreset HighContrast { get; } = new("High Contrast", isBuiltIn: true, dark: HighContrastDark, light: HighContrastLight);
  public static ThemePreset Solarized { get; } = new("Solarized", isBuiltIn: true, dark: SolarizedDark, light: SolarizedLight);

  /// <summary>
  /// Built-ins always come first in a fixed order, followed by user files sorted by file name. A
  /// file that fails TryDeserializePreset is dropped without an error.
  /// </summary>
  public static IReadOnlyList<ThemePreset> All()
  {
    var presets = new List<ThemePreset> { JetBrains, Fluent, Material, HighContrast, Solarized };
    // If the directory doesn't exist, only the five built-ins are returned.
    if (Directory.Exists(CustomDirectory))
      foreach (var file in Directory.GetFiles(CustomDirectory, "*.json").OrderBy(System.IO.Path.GetFileName))
        if (ThemeJson.TryDeserializePreset(File.ReadAllText(file), out var custom) && custom is not null)
          presets.Add(custom);
    return presets;
  }

  /// <summary>
  /// The directory is created on demand, and an existing file with the same sanitised name is
  /// overwritten. The returned preset holds the passed instances themselves, so later changes to
  /// them show through its factories.
  /// </summary>
  public static ThemePreset SaveCustom(string name, ThemeData dark, ThemeData light)
  {
    Directory.CreateDirectory(CustomDirectory);
    File.WriteAllText(PathFor(name), ThemeJson.SerializePreset(name, dark, light));
    return new ThemePreset(name, () => dark, () => light, isBuiltIn: false);
  }

  /// <summary>
  /// Deleting a name with no file is a no-op. The name goes through PathFor, so it must sanitise to
  /// the same file that SaveCustom wrote.
  /// </summary>
  public static void DeleteCustom(string name)
  {
    var path = PathFor(name);
    if (File.Exists(path)) File.Delete(path);
  }

  /// <summary>File path for a preset name; the name is sanitized to a single safe path segment.</summary>
  private static string PathFor(string name)
  {
    // Any character other than a letter, digit, space, hyphen or underscore becomes '_', and then
    // surrounding whitespace is trimmed. For example, " My/Theme. " becomes "My_Theme_", so the
    // file is "My_Theme_.json". Separators and dots can't survive, so the file stays directly
    // inside CustomDirectory. Names that differ only in replaced characters share one file.
    var safe = new string(name.Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' ? c : '_').ToArray()).Trim();
    return System.IO.Path.Combine(CustomDirectory, safe + ".json");
  }

  /// <summary>Fluent 2: 4-px corners, WinUI timings.</summary>
  private static ThemeData FluentShape(ThemeData theme)
  {
    // The chained assignment sets Small, Medium and Button to 4 px in one statement.
    theme.CornerRadius.Small = theme.CornerRadius.Medium = theme.CornerRadius.Button = 4f;
    theme.CornerRadius.Large = 8f;
    // 0.083, 0.167 and 0.250 seconds are about 83, 167 and 250 ms.
    theme.Motion.FastSeconds = 0.083f;
    theme.Motion.NormalSeconds = 0.167f;
    theme.Motion.SlowSeconds = 0.250f;
    theme.Motion.SweepSeconds = 0.600f;
    // State layers are turned off, unlike in MaterialShape.
    theme.Interaction.StateLayers = false;
    theme.Interaction.Easing = EasingStyle.Standard;
    return theme;
  }

  /// <summary>
  /// Only the colour group is given in the initializer. The shape helper then changes corners,
  /// motion and interaction on the groups that a new ThemeData already holds, and Shadow stays at
  /// its default.
  /// </summary>
  private static ThemeData FluentDark() => FluentShape(new ThemeData
  {
    Color = new ColorTokens
    {
      AppBackground = new SkiaSharp.SKColor(32, 32, 32), Surface = new SkiaSharp.SKColor(45, 45, 45), // neutral dark
      SurfaceHover = new SkiaSharp.SKColor(56, 56, 56), SurfacePressed = new SkiaSharp.SKColor(48, 48, 48),
      ControlDisabled = new SkiaSharp.SKColor(40, 40, 40), Border = new SkiaSharp.SKColor(61, 61, 61),
      BorderDisabled = new SkiaSharp.SKColor(48, 48, 48), Text = SkiaSharp.SKColors.White,
      TextMuted = new SkiaSharp.SKColor(199, 199, 199), TextDisabled = new SkiaSharp.SKColor(118, 118, 118),
      TextOnAccent = new SkiaSharp.SKColor(0, 0, 0), Accent = new SkiaSharp.SKColor(71, 158, 245),
      AccentHover = new SkiaSharp.SKColor(98, 171, 245), AccentPressed = new SkiaSharp.SKColor(40, 134, 222),
      AccentDisabled = new SkiaSharp.SKColor(42, 63, 85), TrackBackground = new SkiaSharp.SKColor(74, 74, 74),
      ThumbFill = SkiaSharp.SKColors.White, Selection = new SkiaSharp.SKColor(71, 158, 245, 96), // 0.37 alpha
      Backdrop = new SkiaSharp.SKColor(0, 0, 0, 153) // 0.6 alpha
    }
  });

  /// <summary>
  /// Light variants also swap in ShadowTokens.Light(), which dark variants never do.
  /// </summary>
  private static ThemeData FluentLight() => FluentShape(new ThemeData
  {
    Color = new ColorTokens
    {
      AppBackground = new SkiaSharp.SKColor(250, 250, 250), Surface = SkiaSharp.SKColors.White,
      SurfaceHover = new SkiaSharp.SKColor(245, 245, 245), SurfacePressed = new SkiaSharp.SKColor(237, 237, 237),
      ControlDisabled = new SkiaSharp.SKColor(243, 243, 243), Border = new SkiaSharp.SKColor(224, 224, 224),
      BorderDisabled = new SkiaSharp.SKColor(237, 237, 237), Text = new SkiaSharp.SKColor(27, 27, 27),
      TextMuted = new SkiaSharp.SKColor(97, 97, 97), TextDisabled = new SkiaSharp.SKColor(166, 166, 166),
      TextOnAccent = SkiaSharp.SKColors.White, Accent = new SkiaSharp.SKColor(15, 108, 189),
      AccentHover = new SkiaSharp.SKColor(17, 94, 163), AccentPressed = new SkiaSharp.SKColor(14, 71, 117),
      AccentDisabled = new SkiaSharp.SKColor(180, 214, 250), TrackBackground = new SkiaSharp.SKColor(209, 209, 209),
      ThumbFill = SkiaSharp.SKColors.White, Selection = new SkiaSharp.SKColor(15, 108, 189, 85), // 0.33 alpha
      Backdrop = new SkiaSharp.SKColor(0, 0, 0, 85) // 0.333 alpha
    },
    Shadow = ShadowTokens.Light()
  });

  /// <summary>Material 3: fully rounded (pill) corners, state layers, M3 motion and emphasized easing.</summary>
  private static ThemeData MaterialShape(ThemeData theme)
  {
    theme.CornerRadius.Small = 8f;
    theme.CornerRadius.Medium = 12f;
    theme.CornerRadius.Large = 28f;
    // Button is set far above the other radii (999 compared with 8 to 28).
    theme.CornerRadius.Button = 999f;
    theme.Motion.FastSeconds = 0.120f;
    theme.Motion.NormalSeconds = 0.300f;
    theme.Motion.SlowSeconds = 0.400f;
    // The sweep of 0.96 s is the longest of the shaped presets, against 0.6 s for Fluent and 0.24
    // s for High Contrast.
    theme.Motion.SweepSeconds = 0.960f;
    theme.Interaction.StateLayers = true;
    theme.Interaction.Easing = EasingStyle.Emphasized;
    return theme;
  }

  /// <summary>
  /// The Material dark accent is a light tint with dark TextOnAccent, the reverse of the light
  /// variant's dark accent with white text.
  /// </summary>
  private static ThemeData MaterialDark() => MaterialShape(new ThemeData
  {
    Color = new ColorTokens
    {
      AppBackground = new SkiaSharp.SKColor(20, 18, 24), Surface = new SkiaSharp.SKColor(33, 31, 38),
      SurfaceHover = new SkiaSharp.SKColor(43, 41, 48), SurfacePressed = new SkiaSharp.SKColor(54, 52, 59),
      ControlDisabled = new SkiaSharp.SKColor(29, 27, 32), Border = new SkiaSharp.SKColor(73, 69, 79),
      BorderDisabled = new SkiaSharp.SKColor(50, 47, 53), Text = new SkiaSharp.SKColor(230, 224, 233),
      TextMuted = new SkiaSharp.SKColor(202, 196, 208), TextDisabled = new SkiaSharp.SKColor(121, 116, 126),
      TextOnAccent = new SkiaSharp.SKColor(56, 30, 114), Accent = new SkiaSharp.SKColor(208, 188, 255),
      AccentHover = new SkiaSharp.SKColor(232, 222, 248), AccentPressed = new SkiaSharp.SKColor(182, 157, 248),
      AccentDisabled = new SkiaSharp.SKColor(74, 68, 88), TrackBackground = new SkiaSharp.SKColor(73, 69, 79),
      ThumbFill = new SkiaSharp.SKColor(230, 224, 233), Selection = new SkiaSharp.SKColor(208, 188, 255, 102), // 0.4 alpha
      Backdrop = new SkiaSharp.SKColor(0, 0, 0, 102) // 0.4 alpha
    }
  });

  private static ThemeData MaterialLight() => MaterialShape(new ThemeData
  {
    Color = new ColorTokens
    {
      AppBackground = new SkiaSharp.SKColor(254, 247, 255), Surface = new SkiaSharp.SKColor(247, 242, 250),
      SurfaceHover = new SkiaSharp.SKColor(236, 230, 240), SurfacePressed = new SkiaSharp.SKColor(224, 218, 228),
      ControlDisabled = new SkiaSharp.SKColor(236, 233, 238), Border = new SkiaSharp.SKColor(202, 196, 208),
      BorderDisabled = new SkiaSharp.SKColor(227, 222, 232), Text = new SkiaSharp.SKColor(29, 27, 32),
      TextMuted = new SkiaSharp.SKColor(73, 69, 79), TextDisabled = new SkiaSharp.SKColor(169, 163, 174),
      TextOnAccent = SkiaSharp.SKColors.White, Accent = new SkiaSharp.SKColor(103, 80, 164),
      AccentHover = new SkiaSharp.SKColor(121, 101, 175), AccentPressed = new SkiaSharp.SKColor(86, 62, 146),
      AccentDisabled = new SkiaSharp.SKColor(213, 203, 232), TrackBackground = new SkiaSharp.SKColor(231, 224, 236),
      ThumbFill = SkiaSharp.SKColors.White, Selection = new SkiaSharp.SKColor(103, 80, 164, 85), // 0.333 alpha
      Backdrop = new SkiaSharp.SKColor(0, 0, 0, 85) // 0.333 alpha
    },
    Shadow = ShadowTokens.Light()
  });

  /// <summary>High Contrast: near-binary colors, 1-4 px corners, essentially no motion.</summary>
  private static ThemeData HighContrastShape(ThemeData theme)
  {
    // The corners step from 1 to 2 to 4 px, the smallest of all the shaped presets.
    theme.CornerRadius.Small = 1f;
    theme.CornerRadius.Medium = theme.CornerRadius.Button = 2f;
    theme.CornerRadius.Large = 4f;
    // The motion durations run from 0.05 to 0.24 s, shorter than in every other shape helper.
    theme.Motion.FastSeconds = 0.050f;
    theme.Motion.NormalSeconds = 0.080f;
    theme.Motion.SlowSeconds = 0.100f;
    theme.Motion.SweepSeconds = 0.240f;
    theme.Interaction.Easing = EasingStyle.Standard;
    theme.Interaction.StateLayers = false;
    return theme;
  }

  /// <summary>
  /// The accent is yellow on black with black TextOnAccent. The backdrop alpha of 204 / 255 = 0.8
  /// is the heaviest among the presets.
  /// </summary>
  private static ThemeData HighContrastDark() => HighContrastShape(new ThemeData
  {
    Color = new ColorTokens
    {
      AppBackground = SkiaSharp.SKColors.Black, Surface = new SkiaSharp.SKColor(16, 16, 16),
      SurfaceHover = new SkiaSharp.SKColor(31, 31, 31), SurfacePressed = new SkiaSharp.SKColor(46, 46, 46),
      ControlDisabled = new SkiaSharp.SKColor(10, 10, 10), Border = SkiaSharp.SKColors.White,
      BorderDisabled = new SkiaSharp.SKColor(110, 110, 110), Text = SkiaSharp.SKColors.White,
      TextMuted = new SkiaSharp.SKColor(208, 208, 208), TextDisabled = new SkiaSharp.SKColor(122, 122, 122),
      TextOnAccent = SkiaSharp.SKColors.Black, Accent = new SkiaSharp.SKColor(255, 215, 0),
      AccentHover = new SkiaSharp.SKColor(255, 228, 77), AccentPressed = new SkiaSharp.SKColor(212, 178, 0),
      AccentDisabled = new SkiaSharp.SKColor(92, 80, 0), TrackBackground = new SkiaSharp.SKColor(58, 58, 58),
      ThumbFill = SkiaSharp.SKColors.White, Selection = new SkiaSharp.SKColor(255, 215, 0, 128), // 0.5 alpha
      Backdrop = new SkiaSharp.SKColor(0, 0, 0, 204)
    }
  });

  /// <summary>
  /// Light mirrors dark with black borders and text on white, and a blue accent with white
  /// TextOnAccent.
  /// </summary>
  private static ThemeData HighContrastLight() => HighContrastShape(new ThemeData
  {
    Color = new ColorTokens
    {
      AppBackground = SkiaSharp.SKColors.White, Surface = new SkiaSharp.SKColor(240, 240, 240),
      SurfaceHover = new SkiaSharp.SKColor(220, 220, 220), SurfacePressed = new SkiaSharp.SKColor(200, 200, 200),
      ControlDisabled = new SkiaSharp.SKColor(247, 247, 247), Border = SkiaSharp.SKColors.Black,
      BorderDisabled = new SkiaSharp.SKColor(154, 154, 154), Text = SkiaSharp.SKColors.Black,
      TextMuted = new SkiaSharp.SKColor(48, 48, 48), TextDisabled = new SkiaSharp.SKColor(138, 138, 138),
      TextOnAccent = SkiaSharp.SKColors.White, Accent = new SkiaSharp.SKColor(0, 0, 192),
      AccentHover = new SkiaSharp.SKColor(36, 36, 214), AccentPressed = new SkiaSharp.SKColor(0, 0, 144),
      AccentDisabled = new SkiaSharp.SKColor(176, 176, 232), TrackBackground = new SkiaSharp.SKColor(180, 180, 180),
      ThumbFill = SkiaSharp.SKColors.White, Selection = new SkiaSharp.SKColor(0, 0, 192, 128), // 0.5 alpha
      Backdrop = new SkiaSharp.SKColor(0, 0, 0, 102)
    },
    Shadow = ShadowTokens.Light()
  });

  /// <summary>Solarized dark: base03/base02 surfaces, base2 text, blue accent.</summary>
  private static ThemeData SolarizedDark() => new()
  {
    Color = new ColorTokens
    {
      AppBackground = new SkiaSharp.SKColor(0, 43, 54), Surface = new SkiaSharp.SKColor(7, 54, 66),
      SurfaceHover = new SkiaSharp.SKColor(11, 66, 80), SurfacePressed = new SkiaSharp.SKColor(14, 76, 92),
      ControlDisabled = new SkiaSharp.SKColor(3, 49, 61), Border = new SkiaSharp.SKColor(42, 80, 92),
      BorderDisabled = new SkiaSharp.SKColor(27, 63, 74), Text = new SkiaSharp.SKColor(238, 232, 213),
      TextMuted = new SkiaSharp.SKColor(147, 161, 161), TextDisabled = new SkiaSharp.SKColor(88, 110, 117),
      TextOnAccent = new SkiaSharp.SKColor(253, 246, 227), Accent = new SkiaSharp.SKColor(38, 139, 210), // semantic: blue
      AccentHover = new SkiaSharp.SKColor(63, 155, 219), AccentPressed = new SkiaSharp.SKColor(31, 120, 180),
      AccentDisabled = new SkiaSharp.SKColor(16, 71, 94),
      TrackBackground = new SkiaSharp.SKColor(42, 80, 92), ThumbFill = new SkiaSharp.SKColor(238, 232, 213),
      Selection = new SkiaSharp.SKColor(38, 139, 210, 96),
      Backdrop = new SkiaSharp.SKColor(0, 18, 23, 136)
    }
  };

  /// <summary>
  /// The accent stays the same blue as dark. Hover here darkens instead of lightening, using dark's
  /// pressed colour for hover.
  /// </summary>
  private static ThemeData SolarizedLight() => new()
  {
    Color = new ColorTokens
    {
      AppBackground = new SkiaSharp.SKColor(253, 246, 227), Surface = new SkiaSharp.SKColor(238, 232, 213),
      SurfaceHover = new SkiaSharp.SKColor(228, 220, 196), SurfacePressed = new SkiaSharp.SKColor(217, 208, 182),
      ControlDisabled = new SkiaSharp.SKColor(243, 237, 217), Border = new SkiaSharp.SKColor(211, 203, 183),
      BorderDisabled = new SkiaSharp.SKColor(230, 223, 203), Text = new SkiaSharp.SKColor(7, 54, 66),
      TextMuted = new SkiaSharp.SKColor(101, 123, 131), TextDisabled = new SkiaSharp.SKColor(147, 161, 161),
      TextOnAccent = new SkiaSharp.SKColor(253, 246, 227), Accent = new SkiaSharp.SKColor(38, 139, 210),
      AccentHover = new SkiaSharp.SKColor(31, 120, 180), AccentPressed = new SkiaSharp.SKColor(23, 94, 140),
      AccentDisabled = new SkiaSharp.SKColor(169, 204, 228), TrackBackground = new SkiaSharp.SKColor(211, 203, 183),
      ThumbFill = new SkiaSharp.SKColor(253, 246, 227), Selection = new SkiaSharp.SKColor(38, 139, 210, 85),
      Backdrop = new SkiaSharp.SKColor(0, 43, 54, 85)
    },
    Shadow = ShadowTokens.Light()
  };
}
