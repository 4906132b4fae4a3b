/*
 * Shows a filterable list of channels in a data grid, with a side blade that describes the
 * selected channel and offers commands to configure it or switch it on or off. Show replaces the
 * full list. Refresh then rebuilds the grid's rows through the filter and keeps the earlier
 * selection by Id when that channel is still visible. Each selection change runs ShowSelection,
 * which rewrites the frame's commands, blade, sections, body and actions. The page only raises
 * EnabledChanged and ConfigureRequested and leaves any change to a channel to its listeners.
 */
using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Communications.Channels;

/// <summary>The channels — each with its on/off switch and whether it is sending or why not.</summary>
public sealed class ChannelsPage : Grid, ICollapseAware
{
    public const string EnableCommand = "enable";
    public const string DisableCommand = "disable";
    public const string ConfigureCommand = "configure";

    /// <summary>
    /// Matches reads the filter by index, so this order is binding: 0 shows all, 1 Sending, 2
    /// Paused and 3 Off.
    /// </summary>
    public static IReadOnlyList<string> Filters { get; } = ["All", "Sending", "Paused", "Off"];

    private readonly SegmentedControl _filter = new();
    private readonly DataGrid _grid = new() { WidthUnit = SizeUnit.Star, HeightUnit = SizeUnit.Star, Bounds = SKRect.Create(0, 0, 100, 100) };
    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0, 0, 0, 34) };
    private readonly Grid _filterStrip = new() { ColumnSpacing = 8, PaddingHorizontal = 16, RowSpacing = 0 };
    private readonly Grid _listCell = new() { RowSpacing = 0, ColumnSpacing = 0 };
    private readonly TextBlock _empty = new() { FontSize = 12.5f, Text = "No channel is configured yet." };
    /// <summary>
    /// Holds every channel given to Show, while the grid holds only the filtered subset, so counts
    /// in Refresh come from here.
    /// </summary>
    private readonly List<Channel> _all = [];
    private readonly MainViewFrame _frame;

    public float CollapseWidth { get; set; }

    public event Action<Channel, bool>? EnabledChanged;
    public event Action<Channel>? ConfigureRequested;

    public ChannelsPage()
    {
        _filter.Items.AddRange(Filters);
        _filter.SelectedIndex = 0;
        _filter.SelectionChanged += _ => Refresh();

        _grid.Columns.Add(Column("name", "Channel", 200, c => c.Name));
        _grid.Columns.Add(Column("transport", "Transport", 120, c => c.Transport));
        // Sorts on the State text and draws a dot whose tone and label come from ToneFor and
        // State, which test the same cases in the same order so they always agree.
        _grid.Columns.Add(new DataGridColumn
        {
            Id = "state",
            Header = "State",
            Width = GridLength.Pixels(120),
            CanSort = true,
            ValueSelector = row => State((Channel)row),
            CellTemplate = ItemTemplate.FromFactory((row, _) => new StatusDot(ToneFor((Channel)row), State((Channel)row)) { IsHitTestVisible = false })
        });
        _grid.Columns.Add(Column("rate", "Accepted", 110, c => $"{c.AcceptedPerMinute:N1}/min"));
        _grid.Columns.Add(new DataGridColumn { Id = "why", Header = "Why it stopped", Width = GridLength.Star(), ValueSelector = row => ((Channel)row).PausedReason ?? "" });
        _grid.SelectionChanged += _ => ShowSelection();

        _filterStrip.Rows.Add(GridLength.Star());
        _filterStrip.Columns.AddRange([GridLength.Star(), GridLength.Pixels(260)]);
        // The filter sits in the fixed 260-pixel right column, and the empty star column pushes it
        // to the right edge.
        _filterStrip.Add(_filter, 0, 1);

        _listCell.Rows.Add(GridLength.Star());
        _listCell.Columns.Add(GridLength.Star());
        _listCell.Add(_grid, 0, 0);
        // The grid and the empty message share one cell, and Refresh makes exactly one of them
        // visible.
        _listCell.Add(_empty, 0, 0);

        _frame = MainViewFrame.Build(_listCell, _foot, _filterStrip);
        _foot.Grid = _grid;
        // Configure starts disabled, and ShowSelection sends it again, enabled only while a
        // channel is selected.
        _frame.ShowCommands([(ConfigureCommand, "Configure", false)]);
        _frame.HidePrimary();
        // Both handlers read Selected when they fire, so they act on the row that is current at
        // that moment, not at construction.
        _frame.CommandInvoked += name =>
        {
            if (name == ConfigureCommand && Selected is { } channel) ConfigureRequested?.Invoke(channel);
        };
        _frame.ActionInvoked += name =>
        {
            // Ignores actions when nothing is selected.
            if (Selected is not { } channel) return;
            if (name == EnableCommand) EnabledChanged?.Invoke(channel, true);
            else if (name == DisableCommand) EnabledChanged?.Invoke(channel, false);
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(_frame.Root, 0, 0);
        // Puts the frame in its "Nothing selected" state before the first Show.
        ShowSelection();
    }

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public SegmentedControl Filter => _filter;
    public IReadOnlyList<Channel> Channels => _all;
    public Channel? Selected => _grid.SelectedItem as Channel;

    public void Show(IReadOnlyList<Channel> channels)
    {
        ArgumentNullException.ThrowIfNull(channels);
        _all.Clear();
        _all.AddRange(channels);
        Refresh();
    }

    private void Refresh()
    {
        // Takes the Id before the rows are cleared; if that channel is now filtered out or gone,
        // the selection ends up null.
        var keep = Selected?.Id;
        var visible = _all.Where(Matches).ToList();
        _grid.Items.Clear();
        foreach (var channel in visible) _grid.Items.Add(channel);
        _grid.SelectedItem = keep is null ? null : visible.FirstOrDefault(c => c.Id == keep);

        // With 5 channels and 2 passing the filter, the header reads "2 of 5 configured"; with all
        // 5 visible it reads "5 configured".
        _frame.ShowHeader("Channels", visible.Count == _all.Count ? $"{_all.Count} configured" : $"{visible.Count} of {_all.Count} configured");
        // Counts sending channels over the whole list, not the filtered rows.
        _foot.Text = _all.Count(c => c.IsSending) + " sending";
        _foot.SelectedNoun = "selected";
        _empty.IsVisible = visible.Count == 0;
        _grid.IsVisible = visible.Count > 0;
        // Tells apart having no channels at all from a filter that hides every channel.
        _empty.Text = _all.Count == 0 ? "No channel is configured yet." : "No channel is in this state.";
        ShowSelection();
    }

    /// <summary>
    /// The filters can overlap: a switched-off channel with a PausedReason matches both 2 and 3.
    /// </summary>
    private bool Matches(Channel channel) => _filter.SelectedIndex switch
    {
        1 => channel.IsSending,
        2 => channel.PausedReason is not null,
        3 => !channel.Enabled,
        _ => true
    };

    private void ShowSelection()
    {
        var channel = Selected;
        _frame.ShowCommands([(ConfigureCommand, "Configure", channel is not null)]);
        if (channel is null)
        {
            _frame.ShowBlade("Nothing selected", "", "Pick a channel to see how it is doing.");
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowBody(null, null);
            return;
        }
        _frame.ShowBlade(channel.Name, State(channel), channel.Transport + " · " + channel.Id);
        _frame.ShowSections([
            ("Transport", channel.Transport),
            ("Switch", channel.Enabled ? "On" : "Off"),
            ("Sending", channel.IsSending ? "Yes" : "No"),
            ("Accepted", $"{channel.AcceptedPerMinute:N1}/min")]);
        _frame.ShowBody(channel.PausedReason is null ? null : "Why it stopped", channel.PausedReason);
        // Offers one toggle: an enabled channel gets "Turn off" (DisableCommand) and a disabled
        // one gets "Turn on", which ActionInvoked turns into EnabledChanged.
        _frame.ShowActions([channel.Enabled ? (DisableCommand, "Turn off", true) : (EnableCommand, "Turn on", true)]);
    }

    /// <summary>
    /// IsSending is checked first, so a sending channel that also has a PausedReason still shows
    /// Pass.
    /// </summary>
    private static StatusDotTone ToneFor(Channel channel) => channel switch
    {
        { IsSending: true } => StatusDotTone.Pass,
        { PausedReason: not null } => StatusDotTone.FailedByUs,
        _ => StatusDotTone.Waiting
    };

    private static string State(Channel channel) => channel switch
    {
        { IsSending: true } => "Sending",
        { PausedReason: not null } => "Paused",
        _ => "Off"
    };

    /// <summary>
    /// Casts each row to Channel, so the grid must hold only Channel items.
    /// </summary>
    private static DataGridColumn Column(string id, string header, float width, Func<Channel, string> value) =>
        new() { Id = id, Header = header, Width = GridLength.Pixels(width), ValueSelector = row => value((Channel)row) };
}
