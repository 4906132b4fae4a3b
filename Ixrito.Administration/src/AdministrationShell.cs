using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Ixrito.Administration.Application;
using Ixrito.Administration.Shared;
using Ixrito.Markup;

using SkiaSharp;

namespace Ixrito.Administration;

/// <summary>Every destination the rail and the section pages name — the one place that spells them.</summary>
public sealed class AdministrationShell : ModuleShell
{
    public static class Destinations
    {
        public const string Overview = "Overview";
        public const string Environments = "Environments";
        public const string Agents = "Agents";
        public const string ModelEndpoints = "Model endpoints";
        public const string Jobs = "Jobs";
        public const string Storage = "Storage";
        public const string Activity = "Activity";
        public const string Tenants = "Tenants";
        public const string Teams = "Teams";
        public const string BusinessUnits = "Business units";
        public const string Users = "Users";
        public const string Assignments = "Assignments";
        public const string ApiKeys = "API keys";
        public const string Security = "Security";
        public const string Settings = "Settings";

        /// <summary>Every entry one rail groups, in the order the rail lists them. The factory shell carries Tenants beside Teams — the one destination the two rails do not share.</summary>
        public static IReadOnlyList<string> For(AdministrationEdition edition) => RailFor(edition).Select(row => row.Label).ToArray();

        /// <summary>The destinations whose list shape reads a slice of the platform. The others are stubs until they are built.</summary>
        public static IReadOnlyList<string> Lists { get; } =
        [
            Environments, Agents, ModelEndpoints, Jobs, Storage, Activity,
            Tenants, Teams, BusinessUnits, Users, Assignments, ApiKeys,
        ];
    }

    public static class Groups
    {
        public const string Hub = "Hub";
        public const string Identity = "Identity";
        public const string Access = "Access";
    }

    /// <summary>The window width below which the rail composes compact.</summary>
    public const float RailCompactBelow = 900f;

    /// <summary>The rail's rows for an edition, in order: Overview, the hub, Identity, Access, then Settings. The customer lists Environments under Overview, the factory under Access.</summary>
    internal static IReadOnlyList<(string Icon, string Label, string? Group)> RailFor(AdministrationEdition edition)
    {
        // Overview is always the first row, and its empty group puts it outside every group, as
        // Settings is. Row counts: the factory rail has 1+5+1+1+3+3+1 = 15 rows and the customer
        // rail has 1+1+5+1+3+2+1 = 14.
        var common = new List<(string, string, string?)> { ("space_dashboard", Destinations.Overview, "") };
        if (edition is AdministrationEdition.Factory)
        {
            common.AddRange(Hub);
            // Identity stays one group across both shells, in one order: the factory adds Tenants' one row and keeps the rest beside it.
            common.Add(("cloud", Destinations.Tenants, Groups.Identity));
            common.Add(TeamsRow);
            common.AddRange(RestOfIdentity);
            common.Add(("token", Destinations.ApiKeys, Groups.Access));
            // The factory lists Environments inside Access, between API keys and Security.
            common.Add(("web_asset", Destinations.Environments, Groups.Access));
            common.Add(("lock", Destinations.Security, Groups.Access));
            // Settings must stay the last row in both editions, because the rail is built with
            // BottomItemCount = 1.
            common.Add(("settings", Destinations.Settings, ""));
            return common;
        }
        // The customer lists Environments ungrouped, right after Overview, and has no Tenants row.
        common.Add(("web_asset", Destinations.Environments, ""));
        common.AddRange(Hub);
        common.Add(TeamsRow);
        common.AddRange(RestOfIdentity);
        common.Add(("token", Destinations.ApiKeys, Groups.Access));
        common.Add(("lock", Destinations.Security, Groups.Access));
        common.Add(("settings", Destinations.Settings, ""));
        return common;
    }

    /// <summary>The hub's five rows, which both editions share.</summary>
    private static readonly (string, string, string?)[] Hub =
    [
        ("smart_toy", Destinations.Agents, Groups.Hub), ("api", Destinations.ModelEndpoints, Groups.Hub),
        ("conveyor_belt", Destinations.Jobs, Groups.Hub), ("database", Destinations.Storage, Groups.Hub), ("history", Destinations.Activity, Groups.Hub),
    ];

    /// <summary>
    /// The shared rows are held in fields so both edition branches spell them only once.
    /// </summary>
    private static readonly (string, string, string?) TeamsRow = ("how_to_reg", Destinations.Teams, Groups.Identity);

    private static readonly (string, string, string?)[] RestOfIdentity =
    [
        ("account_tree", Destinations.BusinessUnits, Groups.Identity), ("person", Destinations.Users, Groups.Identity), ("tune", Destinations.Assignments, Groups.Identity),
    ];

    private static NavigationView Rail(AdministrationEdition edition)
    {
        // BottomItemCount = 1 counts on RailFor ending with Settings.
        var nav = new NavigationView { ShowModeToggle = true, DisplayMode = NavigationDisplayMode.LeftCompact, BottomItemCount = 1 };
        foreach (var (icon, label, group) in RailFor(edition))
            nav.Items.Add(new NavigationItem { Glyph = GlyphFor(icon), Text = label, Group = group });
        return nav;
    }

    private readonly Panel _content = new();

    /// <summary>
    /// When a document is given, the rail comes from the document and not from the code rows. The
    /// edition is still recorded either way.
    /// </summary>
    public AdministrationShell(AdministrationEdition edition, ShellDescription? description)
        : base(description is null ? Rail(edition) : RailFromDocument(description, NavigationDisplayMode.LeftCompact, true))
    {
        Edition = edition;
        RailEdition = edition;
        Description = description;
        TitleBar.Title = Product;
        TitleBar.Children.Add(EnvironmentLabel);
        TitleBar.Children.Add(EnvironmentSelector);
        Status.Children.Add(HubSourcesLine);
        Rows.Add(GridLength.Pixels(TitleBarHeight));
        Rows.Add(GridLength.Star(1f));
        Rows.Add(GridLength.Pixels(StatusBarHeight));
        // Title spans both columns across the top row; the rail holds the middle row beside the page slot in column 1; the status bar spans both columns across the bottom row.
        Add(TitleBar, 0, 0, columnSpan: 2);
        // The rail sits in the middle row, column 0, and the page slot sits beside it in column 1.
        Add(Nav, 1, 0);
        Add(_content, 1, 1);
        Add(Status, 2, 0, columnSpan: 2);
    }

    /// <summary>Fixed metrics, as every shell's title bar and the rail they shell are.</summary>
    public const float TitleBarHeight = 40f;
    public const float StatusBarHeight = 24f;
    public const float SelectorWidth = 190f;
    public const string SelectorLabel = "ENVIRONMENT";
    public const string SelectorEmpty = "No environment";
    public const string SelectorManage = "Manage environments…";
    public const string Product = "Ixrito Administration";

    /// <summary>The rail composes compact below <see cref="RailCompactBelow"/>.</summary>
    protected override float? RailForcedCompactBelow => RailCompactBelow;

    public HeaderBar TitleBar { get; } = new() { FontSize = 13f };
    public Label EnvironmentLabel { get; } = new() { Text = SelectorLabel, FontSize = 11f, Bold = true, Bounds = SKRect.Create(0, 0, 86, 16) };
    public ComboBox EnvironmentSelector { get; } = new() { Placeholder = SelectorEmpty, FontSize = 12.5f, Bounds = SKRect.Create(0, 0, SelectorWidth, 28) };
    public StatusBar Status { get; } = new() { FontSize = 12f, CornerRadius = 0f };

    /// <summary>The status bar's one line: the open section's hub source read.</summary>
    public Label HubSourcesLine { get; } = new() { FontSize = 12f };

    public AdministrationEdition Edition { get; }

    /// <summary>The edition whose rail Nav holds; null once <see cref="ShowRail"/> has shown Settings alone.</summary>
    public AdministrationEdition? RailEdition { get; private set; }

    /// <summary>Sets the status line's text and sizes the line to its measured width.</summary>
    public void ShowHubSources(string text)
    {
        HubSourcesLine.Text = text;
        var size = HubSourcesLine.Measure();
        // The width is rounded up so a fractional measure is not clipped; for example, 211.3
        // becomes 212.
        HubSourcesLine.Bounds = SKRect.Create(0, 0, MathF.Ceiling(size.Width), size.Height);
    }

    /// <summary>
    ///     Rebuilds the rail for <paramref name="edition"/>, or with Settings alone when it is null. The currently-selected destination stays selected when the new rail still holds it, else the first row is selected.
    /// </summary>
    public void ShowRail(AdministrationEdition? edition)
    {
        // A null edition keeps only the Settings row from this shell's own edition rail, which
        // leaves a rail with one row.
        var next = edition.HasValue ? RailFor(edition.Value) : RailFor(this.Edition).Where(row => row.Label is Destinations.Settings).ToArray();
        // The selection is read before the items are cleared, because clearing the items loses it.
        var selected = SelectedDestination;
        Nav.Items.Clear();
        foreach (var (icon, label, group) in next)
            Nav.Items.Add(new NavigationItem { Glyph = GlyphFor(icon), Text = label, Group = group });
        // This is set again for the rebuilt items, so Settings, as the last row, stays the bottom
        // item.
        Nav.BottomItemCount = 1;
        RailEdition = edition;
        // Falls back to index 0. On the Settings-only rail, index 0 is Settings.
        if (selected is null || !SelectDestination(selected))
            Nav.SelectedIndex = 0;
        Layout();
    }

    /// <summary>The shell document the rail was read from, or null when the rail holds the edition's in-code rows.</summary>
    public ShellDescription? Description { get; }

    protected override void MountPage(UiElement page) => _content.Children.Add(page);
    protected override void UnmountPage(UiElement page) => _content.Children.Remove(page);

    public override void Layout()
    {
        base.Layout();
        // Every mounted page is arranged to the full page slot the base pass has just placed.
        foreach (var page in _content.Children)
        {
            page.Arrange(_content.Bounds);
            page.Layout();
        }
    }
}

/// <summary>The shell document beside the exe, one per edition under the administration folder, deserialized by ShellJson and converted by ShellDescribe.</summary>
public static class AdministrationShellDocument
{
    public const string CustomerFileName = "administration.shell.json";
    public const string FactoryFileName = "administration.factory.shell.json";
    public const string Folder = "administration";

    /// <summary>The document file this edition's shell reads.</summary>
    public static string FileName(AdministrationEdition edition) => edition is AdministrationEdition.Factory ? FactoryFileName : CustomerFileName;

    public static string PathOf(AdministrationEdition edition) => Path.Combine(AppContext.BaseDirectory, Folder, FileName(edition));

    /// <summary>The document, or null when the file does not exist or does not load; a load failure also sets <paramref name="note"/>.</summary>
    public static ShellDescription? TryDescribe(AdministrationEdition edition, out string? note)
    {
        var file = FileName(edition);
        var path = PathOf(edition);
        note = null;
        // A missing file is not a failure: the note stays null and the shell uses its code rail.
        if (!File.Exists(path)) return null;
        try { return ShellDescribe.From(ShellJson.Deserialize(File.ReadAllText(path))); }
        catch (Exception ex) when (ex is IOException or MarkupException or System.Text.Json.JsonException)
        {
            // Only I/O, markup and JSON failures are caught here. Any other exception propagates.
            note = $"{file} did not load ({ex.Message}) — the code shell stands.";
            return null;
        }
    }
}
