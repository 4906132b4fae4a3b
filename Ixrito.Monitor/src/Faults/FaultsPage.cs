/*
 * Holds every fault group passed to Show, filters them locally by the state segments and the
 * search box, and lists the matches in a data grid inside a MainViewFrame. The grid's selection
 * drives the frame's side blade, which ShowSelection rebuilds from the selected group, the
 * occurrences given to ShowOccurrences and the last copied fingerprint. The app and level combos
 * take no part in local matching. They only raise FilterChanged so the owner can load a new set
 * and call Show again. Blade buttons become events that carry the requested state, and the page
 * never changes a group itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrito.Markup;
using Ixrito.Monitor.Application;
using SkiaSharp;

namespace Ixrito.Monitor.Faults;

/// <summary>
/// Every application's faults, grouped by fingerprint. The blade shows <i>where</i> the selected
/// fault came from and <i>what</i> the problem is, and offers its actions.
/// </summary>
public sealed class FaultsPage : Grid, ICollapseAware
{
    /// <summary>
    /// These ids are given to ShowActions and matched again in OnActionInvoked, so both sides must
    /// use the same constants.
    /// </summary>
    public const string AcknowledgeCommand = "acknowledge";
    public const string ResolveCommand = "resolve";
    public const string CopyCommand = "copy";

    private readonly MainViewFrame _frame;


    /// <summary>The width of each filter combo.</summary>
    public const float FilterComboWidth = 170;

    /// <summary>The first entry of the application combo.</summary>
    public const string AllApps = "All apps";

    /// <summary>
    /// True only while ShowApps clears and refills the app combo, so the selection changes caused
    /// by that refill do not raise FilterChanged.
    /// </summary>
    private bool _fillingApps;

    /// <summary>The application to look at, or <c>null</c> for all.</summary>
    public string? App => _appFilter.SelectedIndex > 0 ? _appFilter.SelectedItem : null;

    /// <summary>The lowest level to see.</summary>
    public FaultLevel MinLevel => Levels[Math.Max(0, _levelFilter.SelectedIndex)].Level;

    public ComboBox AppFilter => _appFilter;

    public ComboBox LevelFilter => _levelFilter;

    /// <summary>Fill the application list, keeping the chosen one where it is still there.</summary>
    public void ShowApps(IReadOnlyList<string> apps)
    {
        ArgumentNullException.ThrowIfNull(apps);
        // Read before Clear, because App reads the combo's live selection, and clearing the items
        // loses it.
        var kept = App;
        _fillingApps = true;
        try
        {
            _appFilter.Items.Clear();
            _appFilter.Items.Add(AllApps);
            _appFilter.Items.AddRange(apps);
            // For example, if "billing" was kept and the new list is ["api", "billing"], the items
            // become ["All apps", "api", "billing"] and index 2 is reselected. A kept app that is
            // now missing falls back to 0 (All apps) without raising FilterChanged.
            var reselect = kept == null ? -1 : _appFilter.Items.IndexOf(kept);
            _appFilter.SelectedIndex = reselect < 0 ? 0 : reselect;
        }
        finally
        {
            // The flag is reset even if filling throws, so later user picks still reach the owner.
            _fillingApps = false;
        }
    }

    public event Action<FaultGroup>? SelectionChanged;

    /// <summary>
    /// Every filter that reaches the repository: the shown state and each combo.
    /// </summary>
    public event Action<bool>? FilterChanged;

    /// <summary>
    /// False only for the "Open" segment (index 1). All, Acknowledged and Resolved all need
    /// resolved groups from the repository.
    /// </summary>
    public bool IncludeResolved => _filter.SelectedIndex != 1;
    public event Action<FaultGroup, bool>? AcknowledgedChanged;
    public event Action<FaultGroup, bool>? ResolvedChanged;
    public event Action<FaultGroup>? CopyRequested;

    /// <summary>The fingerprint last copied, so the notice can be gone once the selection changes.</summary>
    private string? _copied;

    /// <summary>Shown in the blade's notice once a group's text has made it onto the clipboard.</summary>
    public const string CopiedNotice = "Copied fingerprint, type and message.";

    /// <summary>
    /// Note the fault just copied, so the blade can say so.
    /// </summary>
    public void ShowCopied(FaultGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Stores the fingerprint rather than the group, so the match in ShowSelection still holds
        // after Refresh puts new group objects in the grid.
        _copied = group.Fingerprint;
        ShowSelection();
    }

    /// <summary>Runs a blade action on the selected fault.</summary>
    private void OnActionInvoked(string name)
    {
        // With no selected row, any action is ignored.
        if (Selected is not { } group)
        {
            return;
        }
        switch (name)
        {
            case AcknowledgeCommand:
                // Passes the flipped value as the requested new state. The group and the blade
                // keep the old state until the owner supplies updated groups.
                AcknowledgedChanged?.Invoke(group, !group.Acknowledged);
                break;
            case ResolveCommand:
                ResolvedChanged?.Invoke(group, !group.Resolved);
                break;
            case CopyCommand:
                CopyRequested?.Invoke(group);
                break;
        }
    }
    private readonly SegmentedControl _filter = new();
    private readonly SearchBox _search = new();
    private readonly ComboBox _appFilter = new() { Bounds = SKRect.Create(0, 0, FilterComboWidth, 28) };
    private readonly ComboBox _levelFilter = new() { Bounds = SKRect.Create(0, 0, FilterComboWidth, 28) };
    private readonly DataGrid _grid = new() { WidthUnit = SizeUnit.Star, HeightUnit = SizeUnit.Star, Bounds = SKRect.Create(0, 0, 100, 100) };
    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0, 0, 0, 34) };
    private readonly Grid _filterStrip = new() { ColumnSpacing = 8, PaddingHorizontal = 16, RowSpacing = 0 };
    private readonly Grid _listCell = new() { RowSpacing = 0, ColumnSpacing = 0 };
    private readonly TextBlock _empty = new() { FontSize = 12.5f };

    private readonly List<FaultGroup> _all = [];
    private IReadOnlyList<Fault> _occurrences = [];
    private string _query = "";

    public FaultsPage()
    {
        // The order of Filters matters: Matches and IncludeResolved depend on indices 1 to 3
        // meaning Open, Acknowledged and Resolved.
        _filter.Items.AddRange(Filters);
        _filter.SelectedIndex = 0;
        _filter.SelectionChanged += _ =>
        {
            // The state filter is applied locally first, then the owner is told whether resolved
            // groups are still needed.
            Refresh();
            FilterChanged?.Invoke(IncludeResolved);
        };

        _appFilter.Items.Add(AllApps);
        _appFilter.SelectedIndex = 0;
        _appFilter.SelectionChanged += _ =>
        {
            if (!_fillingApps)
            {
                FilterChanged?.Invoke(IncludeResolved);
            }
        };

        _levelFilter.Items.AddRange(Levels.Select(l => l.Text));
        _levelFilter.SelectedIndex = 0;
        // This combo is filled once here and never refilled, so it needs no guard like
        // _fillingApps.
        _levelFilter.SelectionChanged += _ => FilterChanged?.Invoke(IncludeResolved);

        _search.SearchRequested += query =>
        {
            // A null query becomes "", which Matches treats as matching everything. A search only
            // refilters locally and never raises FilterChanged.
            _query = query ?? "";
            Refresh();
        };

        BuildColumns();
        _grid.SelectionChanged += _ =>
        {
            ShowSelection();
            // When the selection is cleared, the blade still changes to "Nothing selected", but
            // SelectionChanged is not raised.
            if (Selected is { } selected)
            {
                SelectionChanged?.Invoke(selected);
            }
        };

        _filterStrip.Rows.Add(GridLength.Star());
        // The five columns hold the state segments (380), the app combo, the level combo, an empty
        // star spacer and the search box (220), in that order.
        _filterStrip.Columns.AddRange(
        [
            GridLength.Pixels(380),
            GridLength.Pixels(FilterComboWidth),
            GridLength.Pixels(FilterComboWidth),
            GridLength.Star(),
            GridLength.Pixels(220)
        ]);
        _filterStrip.Add(_filter, row: 0, column: 0);
        _filterStrip.Add(_appFilter, row: 0, column: 1);
        _filterStrip.Add(_levelFilter, row: 0, column: 2);
        _filterStrip.Add(_search, row: 0, column: 4);

        _listCell.Rows.Add(GridLength.Star());
        _listCell.Columns.Add(GridLength.Star());
        _listCell.Add(_grid, row: 0, column: 0);
        // The grid and the empty-state text share one cell. Refresh shows exactly one of them,
        // depending on whether any group is visible.
        _listCell.Add(_empty, row: 0, column: 0);

        _frame = MainViewFrame.Build(_listCell, _foot, _filterStrip);
        _foot.Grid = _grid;
        _frame.HidePrimary();
        _frame.ActionInvoked += OnActionInvoked;

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(_frame.Root, row: 0, column: 0);

        // Starts with an empty list, so the empty text, header, footer and blade are all set
        // before any data arrives.
        Show([]);
    }

    /// <summary>The width the frame lays out at, or 0 for the page's own width.</summary>
    public float CollapseWidth { get; set; }

    public override void Layout()
    {
        // A positive CollapseWidth overrides the page's own width for the frame's layout.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
    }

    public static IReadOnlyList<string> Filters { get; } = ["All", "Open", "Acknowledged", "Resolved"];

    /// <summary>The choices in the level combo, in the order they read.</summary>
    public static IReadOnlyList<(string Text, FaultLevel Level)> Levels { get; } =
    [
        ("Warning and above", FaultLevel.Warning),
        ("Error and above", FaultLevel.Error),
        ("Critical only", FaultLevel.Critical)
    ];

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public SegmentedControl Filter => _filter;
    public IReadOnlyList<FaultGroup> Groups => _all;
    public FaultGroup? Selected => _grid.SelectedItem as FaultGroup;

    public void Show(IReadOnlyList<FaultGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        _all.Clear();
        _all.AddRange(groups);
        // The previous occurrences belong to the old selection, so they are dropped. The owner
        // must call ShowOccurrences again for the new data.
        _occurrences = [];
        Refresh();
    }

    /// <summary>The selected fault's recent occurrences, for the blade.</summary>
    public void ShowOccurrences(IReadOnlyList<Fault>? occurrences)
    {
        _occurrences = occurrences ?? [];
        ShowSelection();
    }

    private void Refresh()
    {
        // The selected fingerprint is captured before the rows are cleared. If that group no
        // longer matches the filter, the selection becomes null.
        var keep = Selected?.Fingerprint;
        var visible = _all.Where(Matches).ToList();

        _grid.Items.Clear();
        foreach (var group in visible)
        {
            _grid.Items.Add(group);
        }
        _grid.SelectedItem = keep == null ? null : visible.FirstOrDefault(g => g.Fingerprint == keep);

        _frame.ShowHeader("Faults",
            visible.Count == _all.Count ? Plural(_all.Count) : $"{visible.Count:N0} of {Plural(_all.Count)}");
        // Sums the counts of all groups, not just the visible ones, so the total ignores the state
        // filter and the search.
        _foot.Text = $"{_all.Sum(g => g.Count):N0} occurrences in this window";
        _foot.SelectedNoun = "selected";
        // Tells an empty window apart from a filter that hides everything.
        _empty.Text = _all.Count == 0 ? "Nothing has faulted in this window." : "No fault matches this filter.";
        _empty.IsVisible = visible.Count == 0;
        _grid.IsVisible = visible.Count > 0;
        ShowSelection();
    }

    /// <summary>A yes / no fact with who and when, for the blade.</summary>
    internal static string Fact(bool on, FaultStamp? stamp) =>
        on && stamp is not null ? $"{stamp.At.ToLocalTime():d MMM HH:mm} · by {stamp.By}" : on ? "Yes" : "No";

    private static string Plural(int groups) => groups == 1 ? "1 fault" : $"{groups:N0} faults";

    private bool Matches(FaultGroup group)
    {
        // Index 0 (All) and any unexpected index let every group through. Acknowledged and
        // Resolved are checked independently, so one group can match both.
        var filterType = _filter.SelectedIndex switch
        {
            1 => !group.Resolved,
            2 => group.Acknowledged,
            3 => group.Resolved,
            _ => true
        };
        if (!filterType)
        {
            return false;
        }
        if (_query.Length == 0)
        {
            return true;
        }
        // Case-insensitive substring search over type, message and origin text. The fingerprint is
        // not searched.
        return group.Type.Contains(_query, StringComparison.OrdinalIgnoreCase)
            || group.Message.Contains(_query, StringComparison.OrdinalIgnoreCase)
            || group.Origin.ToString().Contains(_query, StringComparison.OrdinalIgnoreCase);
    }

    private void ShowSelection()
    {
        if (Selected is not { } group)
        {
            _frame.ShowBlade("Nothing selected", "", "Pick a fault to see where it comes from.");
            _frame.ShowSections(Array.Empty<(string, string)>());
            _frame.ShowActions(Array.Empty<(string, string, bool)>());
            _frame.ShowBody(null, null);
            _frame.ShowNotice(null, null);
            return;
        }

        // A fault other than the one copied is a different thing to copy.
        if (_copied != group.Fingerprint)
        {
            _copied = null;
        }
        _frame.ShowNotice(null, _copied == null ? null : CopiedNotice, InfoBarSeverity.Success);
        _frame.ShowBlade(group.Type, group.Level.ToString(),
            $"{group.Origin} · {group.FirstSeen.ToLocalTime():d MMM HH:mm} – {group.LastSeen.ToLocalTime():d MMM HH:mm}");
        var sections = new List<(string, string)>
        {
            ("Problem", group.Message),
            ("Fingerprint", group.Fingerprint),
            ("Occurrences", $"{group.Count:N0}"),
            ("Acknowledged", Fact(group.Acknowledged, group.Acknowledgement)),
            ("Resolved", Fact(group.Resolved, group.Resolution))
        };
        // Non-null versions from the loaded occurrences, with duplicates removed and first
        // appearances kept in order.
        var versions = _occurrences.Select(o => o.Version).OfType<string>().Distinct().ToList();
        if (versions.Count > 0)
        {
            sections.Add(("Versions", string.Join(", ", versions)));
        }
        if (_occurrences.Count > 0)
        {
            sections.Add(("Loaded", $"{_occurrences.Count:N0} most recent"));
        }
        // Context and stack trace both come from the first occurrence in the list only. With no
        // occurrences, the context is empty and the body shows the placeholder text.
        var context = _occurrences.FirstOrDefault()?.Context ?? new Dictionary<string, string>();
        foreach (var (key, value) in context)
        {
            sections.Add((key, value));
        }
        _frame.ShowSections([.. sections]);
        _frame.ShowBody("Stack trace",
            _occurrences.FirstOrDefault()?.StackTrace is { Length: > 0 } trace ? trace : "(no stack trace was captured)");
        // The labels flip with the current state, matching the toggled value OnActionInvoked
        // sends.
        _frame.ShowActions(
        [
            ( AcknowledgeCommand, group.Acknowledged ? "Unacknowledge" : "Acknowledge", true, null ),
            ( ResolveCommand, group.Resolved ? "Reopen" : "Resolve", true, null ),
            ( CopyCommand, "Copy", true, "Copy fingerprint" )
        ]);
    }

    private void BuildColumns()
    {
        // The level sits here as coloured text.
        _grid.Columns.Add(new DataGridColumn
        {
            Id = "level",
            Header = "Level",
            Width = GridLength.Pixels(96),
            CanSort = true,
            ValueSelector = row => ((FaultGroup)row).Level.ToString(),
            CellTemplate = ItemTemplate.FromFactory((row, _) => new Label
            {
                Text = ((FaultGroup)row).Level.ToString(),
                FontSize = 12.5f,
                IsHitTestVisible = false,
                Color = LevelColor(((FaultGroup)row).Level)
            })
        });
        // Takes the remaining width and, unlike the other columns, is not marked sortable.
        _grid.Columns.Add(new DataGridColumn
        {
            Id = "problem",
            Header = "Problem",
            Width = GridLength.Star(),
            ValueSelector = row => ((FaultGroup)row).Message
        });
        _grid.Columns.Add(Column("origin", "Origin", FilterComboWidth, g => g.Origin.ToString()));
        _grid.Columns.Add(Column("first", "First seen", 104, g => g.FirstSeen.ToLocalTime().ToString("d MMM HH:mm")));
        _grid.Columns.Add(Column("last", "Last seen", 104, g => g.LastSeen.ToLocalTime().ToString("d MMM HH:mm")));
        // Acknowledged and resolved together is checked first. A group with neither flag set reads
        // "New".
        _grid.Columns.Add(Column("state", "State", 176, g => g switch
        {
            { Acknowledged: true, Resolved: true } => "Acknowledged, resolved",
            { Acknowledged: true } => "Acknowledged",
            { Resolved: true } => "Resolved",
            _ => "New"
        }));
        _grid.Columns.Add(Column("count", "Count", 72, g => $"{g.Count:N0}"));
    }

    /// <summary>
    /// Warning, and any level other than Critical or Error, uses the muted text colour.
    /// </summary>
    private static SKColor LevelColor(FaultLevel level) => level switch
    {
        FaultLevel.Critical => Theme.Current.Color.StatusFail,
        FaultLevel.Error => Theme.Current.Color.StatusNew,
        _ => Theme.Current.Color.TextMuted
    };

    /// <summary>
    /// Casts each row to FaultGroup, which holds because Refresh only puts FaultGroup items in the
    /// grid.
    /// </summary>
    private static DataGridColumn Column(string id, string header, float width, Func<FaultGroup, string> value) =>
        new()
        {
            Id = id,
            Header = header,
            Width = GridLength.Pixels(width),
            CanSort = true,
            ValueSelector = row => value((FaultGroup)row)
        };
}
