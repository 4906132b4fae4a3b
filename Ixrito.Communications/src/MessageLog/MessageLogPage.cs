// The message log. Every message accepted for sending, with the way it left the
// building recorded.
//
// The detail is a blade, not a modal: the record is read at length and compared
// against the row above it.
//
// The manager labels the resend action and the application decides which messages
// carry it.
using Ixrito.Communications.Application.Messages;
using Ixrito.Communications.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Communications.MessageLog;

/// <summary>
/// Shows messages in a data grid under a strip with a search box and a state filter, with a detail
/// blade beside it, all assembled into a MainViewFrame. The page loads no data itself: searching,
/// filtering, selecting a row, exporting and resending are raised as events. The host answers by
/// calling Show with a list of messages and an all-time total, and Select with a MessageDetail for
/// the chosen row. Detail holds the open record, and the resend action reads it at the moment of
/// invocation. Show closes that record when its message is no longer among the rows.
/// </summary>
public sealed class MessageLogPage : Grid, ICollapseAware
{
	public const string ResendCommand = "resend";
	public const string ExportCommand = "export";
	public const string NoSelectionTitle = "No message selected";
	public const string NoSelectionBody = "Click a row to read its delivery record.";

	private readonly SearchBox _search = new();
	private readonly SegmentedControl _filter = new();
	private readonly DataGrid _grid = new() { WidthUnit = SizeUnit.Fill, HeightUnit = SizeUnit.Fill, Bounds = SKRect.Create(0, 0, 100, 100) };
	private readonly TextBlock _empty = new() { FontSize = 12.5f };
	private readonly FootStrip _foot = new() {  Bounds = SKRect.Create(0, 0, 0, 34) };
	private readonly MainViewFrame _frame;
	private readonly Grid _filterStrip = new Grid { ColumnSpacing = 8, PaddingHorizontal = 16, RowSpacing = 0 };
	private readonly Grid _listCell = new Grid { RowSpacing = 0, ColumnSpacing = 0 };
	/// <summary>
	/// Only the filter handler checks this flag, so the filter reset in ClearQuery raises no
	/// FilterChanged.
	/// </summary>
	private bool _suppressQueryEvents;

	public IReadOnlyList<Message> Messages { get; private set; } = [];

	public float CollapseWidth { get; set; }

	public override void Layout()
	{
		// A positive CollapseWidth overrides the page's own width. The frame is sized before base
		// layout so its children are arranged at that width.
		_frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
		base.Layout();
	}

	public MessageLogPage()
	{
		_filter.Items.AddRange(Filters);
		_filter.SelectedIndex = 0;
		_filter.SelectionChanged += i =>
		{
			if (_suppressQueryEvents)
				return;
			// Index 0 is "All" and maps to null. Any other index parses its label, so every label
			// after "All" in Filters must be a MessageState member name; index 3 gives
			// MessageState.Bounced.
			FilterChanged?.Invoke(i == 0
				? null
				: Enum.Parse<MessageState>(Filters[i]));
		};
		_search.SearchRequested += q => SearchRequested?.Invoke(q);

		_grid.Columns.Add(Column("time", "Time", 84, m => m.AcceptedAt.ToLocalTime().ToString("HH:mm:ss")));
		_grid.Columns.Add(Column("module", "Module", 110, m => m.Module));
		_grid.Columns.Add(Column("recipient", "Recipient", 230, m => m.To.Address));
		_grid.Columns.Add(Column("channel", "Channel", 90, m => m.ChannelId));
		// The dot ignores hit tests so clicks reach the row. Its sort value is the state's name.
		_grid.Columns.Add(new DataGridColumn
		{
			Id = "status", Header = "Status", Width = GridLength.Pixels(110),
			CanSort = true, ValueSelector = row => ((Message)row).State.ToString(),
			CellTemplate = ItemTemplate.FromFactory((row, _) => new StatusDot(((Message)row).State) { IsHitTestVisible = false }),
		});
		// N0 rounds to whole milliseconds, so 1234.6 ms shows as "1,235 ms" in an English culture.
		// A message with no latency shows a dash.
		_grid.Columns.Add(Column("latency", "Latency", 80,
			m => m.Latency is { } d ? $"{d.TotalMilliseconds:N0} ms" : "—"));
		_grid.Columns.Add(new DataGridColumn { Id = "subject", Header = "Subject", Width = GridLength.Star(1), ValueSelector = row => ((Message)row).Subject });

		_grid.SelectionChanged += row =>
		{
			// Non-Message selections are not forwarded.
			if (row is Message message)
				SelectionChanged?.Invoke(message);
		};

		_filterStrip.Rows.Add(GridLength.Star(1));
		// The star column is a spacer that pushes the filter to the right edge.
		_filterStrip.Columns.AddRange([GridLength.Pixels(220), GridLength.Star(1), GridLength.Pixels(300)]);
		_filterStrip.Add(_search, 0, 0);
		_filterStrip.Add(_filter, 0, 2);

		_listCell.Rows.Add(GridLength.Star(1));
		_listCell.Columns.Add(GridLength.Star(1));
		_listCell.Add(_grid, 0, 0);
		// The grid and the empty text share one cell; Show makes exactly one of them visible.
		_listCell.Add(_empty, 0, 0);

		_frame = MainViewFrame.Build(_listCell, _foot, _filterStrip);
		_foot.Grid = _grid;
		_frame.ShowCommands((ExportCommand, "Export", true));
		_frame.HidePrimary();
		_frame.CommandInvoked += name =>
		{
			if (name == ExportCommand)
				ExportRequested?.Invoke();
		};
		_frame.ActionInvoked += name =>
		{
			// Detail is read when the action fires, so the resend applies to whatever record is
			// open then. With no open record the action is ignored.
			var open = Detail;
			if (open is null)
				return;
			if (name == ResendCommand)
				ResendRequested?.Invoke(open.Message);
		};

		RowSpacing = 0;
		ColumnSpacing = 0;
		Rows.Add(GridLength.Star(1));
		Columns.Add(GridLength.Star(1));
		Add(_frame.Root, 0, 0);
		// Select(null) puts the blade in its no-selection state before any data arrives.
		Select(null);
	}

	public MainViewFrame Frame => _frame;

	public MessageDetail? Detail { get; private set; }
	public int Total { get; private set; }

	public event Action<MessageState?>? FilterChanged;
	public event Action<string>? SearchRequested;
	public event Action<Message>? SelectionChanged;
	public event Action<Message>? ResendRequested;
	public event Action? ExportRequested;

	public SegmentedControl Filter => _filter;
	/// <summary>
	/// Uses the same index-to-state mapping as the filter handler.
	/// </summary>
	public MessageState? FilterState => _filter.SelectedIndex > 0
		? Enum.Parse<MessageState>(Filters[_filter.SelectedIndex])
		: null;
	public string SearchText => _search.Text;
	public SearchBox Search => _search;
	public DataGrid Grid => _grid;
	internal TextBlock Empty => _empty;

	public void Show(IReadOnlyList<Message> messages, int total)
	{
		Messages = messages;
		Total = total;
		_grid.Items.Clear();
		foreach (var m in messages)
			_grid.Items.Add(m);

		// For example, 50 rows of 1,200 gives "50 of 1,200 in this window"; when the counts match,
		// only the total is shown.
		var window = messages.Count == total
			? $"{total:N0} in this window"
			: $"{messages.Count:N0} of {total:N0} in this window";
		_frame.ShowHeader("Message log", window);
		_foot.Text = $"{total:N0} accepted, all time";
		_foot.SelectedNoun = "selected";
		// A total of zero means nothing was ever accepted, as opposed to a filter or search that
		// hides every row.
		_empty.Text = total == 0
			? "Nothing has been sent yet."
			: "No message in this window matches. Widen the filter or clear the search.";
		_empty.IsVisible = messages.Count == 0;
		_grid.IsVisible = messages.Count > 0;

		// Closes the blade when its message is not among the new rows, so the blade does not
		// describe a row that is missing from the grid.
		if (Detail is not null && messages.Any(m => m.Id == Detail.Message.Id) is false)
			Select(null);
	}

	/// <summary>Selects the row for the message if it is among the rows shown, and
	/// reports whether it was.</summary>
	public bool Reveal(string messageId)
	{
		// Searches the rows from the last Show, matching on Id.
		var row = _grid.Items.OfType<Message>().FirstOrDefault(m => m.Id == messageId);
		if (row is null)
			return false;
		_grid.SelectedItem = row;
		return true;
	}

	public void ClearQuery()
	{
		_suppressQueryEvents = true;
		// finally clears the flag even if a setter throws, so later filter changes still raise
		// events.
		try
		{
			_filter.SelectedIndex = 0;
			_search.Text = "";
		}
		finally
		{
			_suppressQueryEvents = false;
		}
	}

	public string? LastToast { get; private set; }

	public void ShowQueuedToast()
	{
		// The text is recorded even when the page has no scene; the toast itself appears only when
		// the page is in one.
		LastToast = BackOnTheQueue;
		if (Scene is { } scene)
			Toast.Show(scene, BackOnTheQueue, null, null, 4f, InfoBarSeverity.Success);
	}

	/// <summary>The last export notice, or null if there has been none.</summary>
	public string? ExportNotice { get; private set; }

	public void ShowExportNotice(string notice, bool failed = false)
	{
		ExportNotice = notice;
		// failed chooses Critical severity; otherwise Success.
		_frame.ShowNotice(null, notice, failed ? InfoBarSeverity.Critical : InfoBarSeverity.Success);
	}

	/// <summary>null clears the blade back to its empty state.</summary>
	public void Select(MessageDetail? detail)
	{
		// Detail is set before the blade is redrawn, so the action handler sees the new record.
		Detail = detail;
		if (detail is null)
		{
			// The null path also clears sections, actions, body and notice, leaving nothing from
			// the previous message.
			_frame.ShowBlade(NoSelectionTitle, "", NoSelectionBody);
			_frame.ShowSections();
			_frame.ShowActions();
			_frame.ShowBody(null, null);
			_frame.ShowNotice(null, null);
			return;
		}

		var m = detail.Message;
		// The title falls back to the recipient address when the subject is null or empty.
		_frame.ShowBlade(m.Subject is { Length: > 0 } ? m.Subject : m.To.Address, m.State.ToString(),
			$"{m.To.Address} · {m.Module} · {m.AcceptedAt.ToLocalTime():HH:mm:ss}");

		// Facts come first, then one row per attempt in the order the detail lists them.
		var sections = new List<(string Key, string Value)>();
		foreach (var (key, value) in detail.Facts)
			sections.Add((key, value));
		foreach (var a in detail.Attempts)
			sections.Add(($"Attempt {a.Number}",
				$"{a.Outcome} · {a.At.ToLocalTime():HH:mm:ss} · {a.Latency.TotalMilliseconds:N0} ms"));
		_frame.ShowSections([.. sections]);

		_frame.ShowBody("Response", m.LastResponse is { Length: > 0 } ? m.LastResponse : "(the transport said nothing)");
		_frame.ShowNotice(null, detail.StateNote, InfoBarSeverity.Information);

		// The detail decides whether resend is enabled and why; the page only labels the action.
		var (enabled, reason) = detail.ResendState;
		_frame.ShowActions([(ResendCommand, "Resend", enabled, reason)]);
	}

	public void ShowResendNotice(string notice)
	{
		// A null or empty notice is ignored, so the current notice stays.
		if (notice is { Length: > 0 })
			_frame.ShowNotice(null, notice, InfoBarSeverity.Warning);
	}

	/// <summary>
	/// Casts each row to Message, so the grid must hold only Message items.
	/// </summary>
	private static DataGridColumn Column(string id, string header, float width, Func<Message, string> value)
		=> new() { Id = id, Header = header, Width = GridLength.Pixels(width), ValueSelector = row => value((Message)row) };

	/// <summary>
	/// Order matters: index 0 means no filter, and each later entry is parsed as a MessageState
	/// name.
	/// </summary>
	public static IReadOnlyList<string> Filters { get; } =
		["All", "Delivered", "Queued", "Bounced", "Failed"];

	/// <summary>The message went back to the queue.</summary>
	public const string BackOnTheQueue = "Back on the queue";
}
