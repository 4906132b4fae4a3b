using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Markup;

/// <summary>
/// A slot's <c>accepts</c> filter (pattern-language §3, <c>design/slot-accepts.md</c>): each entry
/// is a control type name or a group. A slot whose accepts don't account for a fill's control
/// type is a fail-fast validation failure — naming what the slot expects — and never a runtime
/// Dispatcher throw.
/// </summary>
public static class SlotAccepts
{
    /// <summary>The only open slot, by design — chrome stays byte-identical (§0.3).</summary>
    public const string AnyControl = "Any control";

    /// <summary>
    /// Constant for the Section entry; the only control type it admits is "Card", compared
    /// case-insensitively.
    /// </summary>
    public const string Section = "Section (Card)";

    /// <summary>A slot that takes a Ixrito animation archive (<c>controls/animation-island.md</c>).</summary>
    public const string AnimationIsland = "Animation island";

    /// <summary>A pattern-local reusable component (recursive patterns): a sharing Slot
    /// targets a Component instance, whose own <c>LocalComponents</c> own the definition.</summary>
    public const string Component = "Component";

    /// <summary>The pragmatic v1 group table: named method families over the registry's control
    /// types (not Atomlib categories — that taxonomy is a Q-004 non-goal here). An entry not
    /// naming a group is matched against the control type name itself.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Groups { get; } =
        new Dictionary<string, IReadOnlyList<string>>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Layout"] = ["StackPanel", "WrapPanel", "Panel", "Grid", "ScrollView", "SplitPane", "Viewbox", "Card", "Expander", "TabControl", "Separator"],
            ["Shapes"] = ["Line", "Arrow", "Rectangle", "Ellipse", "RegularPolygon", "Arc", "VectorPath"],
            ["Inputs"] = ["TextBox", "PasswordBox", "SearchBox", "AutoCompleteBox", "TextArea", "NumericUpDown", "ComboBox", "DatePicker", "TimePicker", "Calendar", "ColorPicker", "Slider", "RangeSlider", "RatingControl", "TokenBox", "LookupBox"],
            ["Buttons"] = ["Button", "ToggleButton", "DropDownButton", "SplitButton", "HyperlinkButton", "CheckBox", "RadioButton", "ToggleSwitch", "SegmentedControl"],
            ["Display"] = ["Label", "TextBlock", "Image", "AnimationView", "Icon", "Avatar", "Badge", "Chip", "ProgressBar", "ProgressRing", "Skeleton", "MarkdownView", "InfoBar"],
            ["Collections"] = ["ListBox", "ListView", "TreeView", "DataGrid", "Pagination", "Breadcrumb"],
        };

    /// <summary>
    /// Whether a fill of control type <paramref name="controlType"/> is admitted by a slot's
    /// <paramref name="accepts"/> list — by group first, then by name (exact XML-tag match).
    /// An unrecognized entry that isn't the control type's own name fails admission.
    /// </summary>
    public static bool Admits(IReadOnlyList<string> accepts, string controlType, ControlRegistry? registry = null)
    {
        // A null or empty accepts list admits nothing, and so does a missing control type. This
        // means an empty accepts closes a slot rather than opening it.
        if (accepts is null || accepts.Count == 0 || string.IsNullOrEmpty(controlType))
        {
            return false;
        }

        foreach (var entry in accepts)
        {
            // "Any control" short-circuits the whole list. Its position does not matter, because
            // no later entry can reject a fill.
            if (string.Equals(entry, AnyControl, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Card is the sectioned-card tag; a slot wanting a Section takes exactly that.
            if (string.Equals(entry, Section, System.StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(controlType, "Card", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // A Section entry that does not match moves on to the next entry. The entry text
                // is never compared with the control type as a name, so "Section (Card)" cannot
                // match itself.
                continue;
            }

            // A slot wanting an animation island takes exactly an AnimationView tag.
            if (string.Equals(entry, AnimationIsland, System.StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(controlType, "AnimationView", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                continue;
            }

            // A slot wanting a Component takes a control type the registry knows.
            if (string.Equals(entry, Component, System.StringComparison.OrdinalIgnoreCase))
            {
                // With no registry, a Component entry never admits anything. The slot then falls
                // through to its other entries or fails.
                if (registry is not null && registry.Factories().Contains(controlType, System.StringComparer.OrdinalIgnoreCase))
                {
                    return true;
                }

                continue;
            }

            // Group names are checked before the plain-name comparison. A control type that shares
            // a name with a group, such as "Layout", is judged by the group's members and never by
            // its own name.
            if (Groups.TryGetValue(entry, out var members))
            {
                if (members.Contains(controlType, System.StringComparer.OrdinalIgnoreCase))
                {
                    return true;
                }

                continue;
            }

            // Fallback for entries that are neither a special token nor a group: the entry is
            // compared with the control type name, ignoring case.
            if (string.Equals(entry, controlType, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Human-readable "this slot expects …" text for a validation error.</summary>
    public static string Describe(IReadOnlyList<string>? accepts)
    {
        // Null and empty lists both read "nothing", which matches Admits rejecting every fill for
        // them.
        if (accepts is null || accepts.Count == 0)
        {
            return "nothing";
        }

        // Builds an Oxford-style list without the comma. For example, ["Layout", "Card", "Image"]
        // becomes "Layout, Card or Image".
        return accepts.Count == 1
            ? accepts[0]
            : string.Join(", ", accepts.Take(accepts.Count - 1)) + " or " + accepts[^1];
    }
}
