using SkiaSharp;

namespace Ixrito;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>The embedded Material Symbols icon font and its codepoint table.</summary>
public static class IconFont
{
    /// <summary>
    /// Cached for the process once loaded; every caller shares this one typeface.
    /// </summary>
    static SKTypeface? _typeface;
    /// <summary>
    /// Set on any failed load and never cleared, so after one failure Typeface stays null for the
    /// life of the process.
    /// </summary>
    static bool _loadFailed;

    /// <summary>The icon font, embedded as a resource. Null if it can't load.</summary>
    public static SKTypeface? Typeface
    {
        get
        {
            // Loads lazily on first access. The check and the assignment are not synchronized, so
            // two threads racing here could each load the font.
            if (_typeface == null && !_loadFailed)
            {
                try
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    using var stream = asm.GetManifestResourceStream("Ixrito.Assets.MaterialSymbolsRounded-Ixrito.ttf");
                    // A null stream means the resource name is not in the assembly; the name has
                    // to match the embedded path exactly.
                    _typeface = stream != null ? SKTypeface.FromStream(stream) : null;
                    if (_typeface == null) _loadFailed = true;   // don't retry a missing resource every frame
                }
                catch (Exception)
                {
                    _loadFailed = true;
                }
            }
            return _typeface;
        }
    }

    /// <summary>True if the embedded font has an outline for <paramref name="codepoint"/>.</summary>
    public static bool HasGlyph(int codepoint)
    {
        var tf = Typeface;
        // Glyph id 0 is the font's missing-glyph slot, so a nonzero id means the font has an
        // outline for this codepoint.
        return tf != null && tf.GetGlyph(codepoint) != 0;
    }

    /// <summary>Every codepoint the embedded font actually has an outline for (a scan of the whole BMP, surrogates skipped).</summary>
    public static IReadOnlyList<int> Codepoints
    {
        // Not cached: every read rescans about 63,000 codepoints, so read it once and keep the
        // list rather than reading it in a loop or per frame.
        get
        {
            var tf = Typeface;
            // A font that fails to load gives an empty list, not null.
            if (tf == null) return Array.Empty<int>();
            var glyphs = new List<int>();
            for (var cp = 0x0001; cp <= 0xFFFF; cp++)   // skip 0 (NUL)
            {
                // 0xD800 to 0xDFFF is 2,048 surrogate codepoints, so the loop makes 65,535 - 2,048
                // = 63,487 glyph lookups.
                if (cp is >= 0xD800 and <= 0xDFFF) continue;   // surrogate halves — never valid scalar values
                if (tf.GetGlyph(cp) != 0)
                    glyphs.Add(cp);
            }
            return glyphs;
        }
    }

    /// <summary>Glyphs that have a Material name but no entry in <see cref="Map"/>.</summary>
    public static readonly IReadOnlyDictionary<IconGlyph, string> VectorOnlyNames =
        new Dictionary<IconGlyph, string>();

    /// <summary>Glyph -> (codepoint, Material name) for every glyph drawn from the font.</summary>
    public static readonly IReadOnlyDictionary<IconGlyph, (int Codepoint, string MaterialName)> Map =
        new Dictionary<IconGlyph, (int Codepoint, string MaterialName)>
        {
            // Indexer initializers overwrite on a repeated key, so a duplicate glyph silently
            // keeps the last entry and throws nothing. Each Material name here also becomes a
            // parse alias in IconGlyphNames; if a name matches an enum name case-insensitively,
            // the enum name wins and the alias appears in ShadowedMaterialNames.
            [IconGlyph.Check] = (0xE668, "check"),                  // Material "check"
            [IconGlyph.RadioChecked] = (0xE837, "radio_button_checked"),
            [IconGlyph.RadioUnchecked] = (0xE836, "radio_button_unchecked"),
            [IconGlyph.Close] = (0xE5CD, "close"),                  // Material "close"
            [IconGlyph.ChevronUp] = (0xE5CE, "expand_less"),        // chevron up
            [IconGlyph.ChevronDown] = (0xE5CF, "expand_more"),      // chevron down
            [IconGlyph.ChevronLeft] = (0xE5CB, "chevron_left"),     // chevron left
            [IconGlyph.ChevronRight] = (0xE5CC, "chevron_right"),   // chevron right
            [IconGlyph.Search] = (0xEF7A, "search"),
            [IconGlyph.Plus] = (0xE145, "add"),
            [IconGlyph.Minus] = (0xE15B, "remove"),
            [IconGlyph.Info] = (0xE88E, "info"),
            [IconGlyph.Warning] = (0xF083, "warning"),
            [IconGlyph.Error] = (0xF8B6, "error"),
            [IconGlyph.Settings] = (0xE8B8, "settings"),
            [IconGlyph.Menu] = (0xE5D2, "menu"),
            [IconGlyph.Star] = (0xF09A, "star"),
            [IconGlyph.Person] = (0xF0D3, "person"),
            [IconGlyph.Calendar] = (0xEBCC, "calendar_month"),
            [IconGlyph.Trash] = (0xE92E, "delete"),
            [IconGlyph.Copy] = (0xE14D, "content_copy"),
            [IconGlyph.Eye] = (0xE8F4, "visibility"),
            [IconGlyph.More] = (0xE5D3, "more_horiz"),
            [IconGlyph.Filter] = (0xE152, "filter_list"),
            [IconGlyph.Columns] = (0xE8EC, "view_column"),
            [IconGlyph.Save] = (0xE161, "save"),
            [IconGlyph.FolderOpen] = (0xE2C8, "folder_open"),
            [IconGlyph.Undo] = (0xE166, "undo"),
            [IconGlyph.Redo] = (0xE15A, "redo"),
            [IconGlyph.Toolbox] = (0xF100, "home_repair_service"),
            [IconGlyph.Variable] = (0xEAD3, "data_object"),
            [IconGlyph.Component] = (0xE1BD, "widgets"),
            [IconGlyph.App] = (0xE069, "web_asset"),
            [IconGlyph.Animation] = (0xE71C, "animation"),
            [IconGlyph.Lock] = (0xE899, "lock"),
            [IconGlyph.Play] = (0xE037, "play_arrow"),
            [IconGlyph.Pause] = (0xE034, "pause"),
            [IconGlyph.Replay] = (0xE042, "replay"),
            [IconGlyph.Apps] = (0xE5C3, "apps"),                       // the 3x3 grid
            [IconGlyph.Connector] = (0xEFE6, "cable"),                  // a plug
            [IconGlyph.Edit] = (0xF097, "edit"),                        // a pencil
            [IconGlyph.Image] = (0xE3F4, "image"),                      // a picture
            [IconGlyph.ArrowDown] = (0xE5DB, "arrow_downward"),
            [IconGlyph.ArrowUp] = (0xE5D8, "arrow_upward"),
            [IconGlyph.Branch] = (0xE97A, "account_tree"),
            [IconGlyph.History] = (0xE8B3, "history"),
            [IconGlyph.Document] = (0xE873, "description"),
            [IconGlyph.Cloud] = (0xF15C, "cloud"),
            [IconGlyph.Commit] = (0xEAF5, "commit"),
            [IconGlyph.ArrowLeft] = (0xE5C4, "arrow_back"),
            [IconGlyph.Fetch] = (0xF090, "download"),
            [IconGlyph.Pull] = (0xF1E3, "south"),
            [IconGlyph.Push] = (0xF1E0, "north"),
            [IconGlyph.Square] = (0xE3C6, "crop_square"),
            [IconGlyph.AppShell] = (0xE66B, "space_dashboard"),         // app shell — sidebar + main + command bar
            [IconGlyph.CommandBarLayout] = (0xE9F7, "toolbar"),          // command bar layout
            [IconGlyph.SignIn] = (0xEA77, "login"),                      // sign-in
            [IconGlyph.Sliders] = (0xE429, "tune"),                      // sliders / properties panel
            [IconGlyph.Dashboard] = (0xE871, "dashboard"),               // dashboard
            [IconGlyph.SplitPanes] = (0xE949, "vertical_split"),         // split panes
            [IconGlyph.ListDetail] = (0xE0EE, "list_alt"),               // list + detail
            [IconGlyph.StackLayout] = (0xE8E9, "view_agenda"),           // stack
            [IconGlyph.WrapLayout] = (0xE8F0, "view_module"),            // wrap
            [IconGlyph.GridLayout] = (0xE9B0, "grid_view"),              // uniform grid
            [IconGlyph.Scroll] = (0xE8D5, "swap_vert"),                  // scroll viewer
            [IconGlyph.Scale] = (0xF1CE, "open_in_full"),                // scale viewer
            [IconGlyph.Card] = (0xE3C3, "crop_landscape"),               // card / element
            [IconGlyph.Tabs] = (0xE8D8, "tab"),                          // tabbed layout
            [IconGlyph.Line] = (0xF108, "horizontal_rule"),              // line shape
            [IconGlyph.ArrowRight] = (0xE5C8, "arrow_forward"),          // directional arrow
            [IconGlyph.Ellipse] = (0xEF4A, "circle"),                    // ellipse shape
            [IconGlyph.Arc] = (0xF757, "line_curve"),                    // arc shape
            [IconGlyph.Path] = (0xEBBB, "polyline"),                     // polyline
            [IconGlyph.Number] = (0xEB8D, "123"),                        // numeric input / integer type
            [IconGlyph.Clock] = (0xEFD6, "schedule"),                    // clock face
            [IconGlyph.Palette] = (0xE40A, "palette"),                   // palette
            [IconGlyph.Token] = (0xEA25, "token"),                       // token
            [IconGlyph.Rocket] = (0xEB9B, "rocket_launch"),              // rocket launch
            [IconGlyph.CloudDone] = (0xE2BF, "cloud_done"),              // cloud done
            [IconGlyph.Send] = (0xE163, "send"),                         // send
            [IconGlyph.Mail] = (0xE0BE, "mail"),                         // mail
            [IconGlyph.Inbox] = (0xE156, "inbox"),                       // inbox
            [IconGlyph.Notifications] = (0xE7F4, "notifications"),       // bell / notifications
            [IconGlyph.Upload] = (0xF09B, "upload"),                     // upload
            [IconGlyph.Chat] = (0xE8AF, "forum"),                        // chat / forum
            [IconGlyph.Agent] = (0xF06C, "smart_toy"),                   // bot / agent
            [IconGlyph.AttachFile] = (0xE226, "attach_file"),            // attachment
            [IconGlyph.Archive] = (0xE149, "archive"),                   // archive
            [IconGlyph.CreateNewFolder] = (0xE2CC, "create_new_folder"), // new folder
            [IconGlyph.SplitScreen] = (0xF674, "splitscreen_right"),     // split screen
            [IconGlyph.Folder] = (0xE2C7, "folder"),                     // folder
            [IconGlyph.Bolt] = (0xEA0B, "bolt"),                         // lightning bolt
            [IconGlyph.Computer] = (0xE31E, "computer"),                 // computer
            [IconGlyph.MenuOpen] = (0xE9BD, "menu_open"),                // menu open
            [IconGlyph.Cottage] = (0xE587, "cottage"),                   // cottage / cabin
            [IconGlyph.Database] = (0xF20E, "database"),                 // database
            [IconGlyph.Api] = (0xF1B7, "api"),                           // API
            [IconGlyph.FolderSpecial] = (0xE617, "folder_special"),      // special folder
            [IconGlyph.ConveyorBelt] = (0xF867, "conveyor_belt"),        // conveyor belt
            [IconGlyph.Build] = (0xF8CD, "build"),                       // build / wrench
            [IconGlyph.AltRoute] = (0xF184, "alt_route"),                // alternate route
            [IconGlyph.HowToReg] = (0xE174, "how_to_reg"),               // registration
            [IconGlyph.CallSplit] = (0xE0B6, "call_split"),              // call split / fork
            [IconGlyph.CallMerge] = (0xE0B3, "call_merge"),              // call merge
            [IconGlyph.Schema] = (0xE4FD, "schema"),                     // schema
            [IconGlyph.Output] = (0xEBBE, "output"),                     // output
            [IconGlyph.Sell] = (0xF05B, "sell"),                         // sell / price tag
            [IconGlyph.LocationCity] = (0xE7F1, "location_city"),        // city location
            [IconGlyph.Map] = (0xE55B, "map"),                           // map
        };
}
