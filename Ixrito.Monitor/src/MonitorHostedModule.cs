using Ixrito.Application;
using Ixrito.Monitor.Application;
using Ixrito.Monitor.Faults;
using Ixrito.Monitor.Overview;
using Ixrito.Monitor.Shared;
using Ixrito.Settings;

namespace Ixrito.Monitor;

/// <summary><see cref="MonitorHostedModule"/> is this module's whole UI: it owns the rail and
/// every destination's page, loads counts and fault groups from the store, and wires the
/// Faults page's acknowledge/resolve actions back through
/// <see cref="FaultService"/> and then re-reads, so what is on screen is what was written.
/// <see cref="Pending"/> is handed up like every other module's work.</summary>
public sealed class MonitorHostedModule : IHostedModule
{
	/// <summary>100 is a readable list to scroll, not every group this app has ever seen.</summary>
	public const int FaultsPageSize = 100;

	readonly Parts _app;
	readonly IFaultStore _faults;
	readonly FaultService _service;
	readonly TimeProvider _clock;
	readonly MonitorSettingsBinding? _settings;

	/// <summary>Destinations not built yet, in rail order. Each gets <see cref="StubPage"/>
	/// framed with what it is for <em>and</em> what it is waiting for, rather than a bare "coming soon".</summary>
	static readonly (string Name, string Reason)[] NotBuilt = [
		("Alerts", "The threshold that decides a group is worth telling somebody about: minimum level, occurrences, and a quiet window. AlertThreshold and IAlertSink both exist — what is missing is the loop that evaluates them, so nothing fires yet and Save stays off."),
		("Settings", "Monitor's settings are on the host's Settings surface. This host has not mounted one."),
	];

	public MonitorHostedModule(
		IFaultStore faults,
		FaultService service,
		TimeProvider clock,
		ShellDescription? shellDescription = null,
		IFaultRetention? retention = null,
		SettingsStore? hostSettings = null)
	{
		_faults = faults ?? throw new ArgumentNullException(nameof(faults));
		_service = service ?? throw new ArgumentNullException(nameof(service));
		_clock = clock ?? throw new ArgumentNullException(nameof(clock));
		// Compose runs before the settings binding is built, because the binding tracks its saves
		// on the same PendingWork as the pages.
		_app = Compose(shellDescription);
		// The binding is built only when both retention and the host store are given; otherwise
		// LoadAsync skips settings entirely.
		if (retention is not null && hostSettings is not null)
			_settings = new MonitorSettingsBinding(hostSettings, retention, _app.Pending);

		_app.Faults.SelectionChanged += group => _app.Pending.Track(OpenAsync(group, CancellationToken.None));
		// This handler is subscribed after the one inside Compose, so the page swap happens first.
		// The initial selection made in Compose fires before this handler exists and starts no
		// load.
		_app.Shell.Nav.SelectionChanged += index =>
		{
			// An index outside the rail is ignored rather than read.
			if (index < 0 || index >= _app.Shell.Nav.Items.Count) return;
			var name = _app.Shell.Nav.Items[index].Text;
			// Only the two built pages read from the store; stub destinations and a mounted
			// Settings surface trigger no reload.
			if (name is MonitorShell.Destinations.Overview or MonitorShell.Destinations.Faults)
				_app.Pending.Track(LoadAsync(CancellationToken.None));
		};
		_app.Faults.FilterChanged += _ => _app.Pending.Track(ShowFaultsAsync(CancellationToken.None));
		_app.Faults.AcknowledgedChanged += (group, on) =>
			_app.Pending.Track(WriteThenReloadAsync(ct => _service.SetAcknowledgedAsync(group.Fingerprint, on, ct)));
		_app.Faults.ResolvedChanged += (group, on) =>
			_app.Pending.Track(WriteThenReloadAsync(ct => _service.SetResolvedAsync(group.Fingerprint, on, ct)));
		_app.Faults.CopyRequested += group =>
		{
			// A page that is not in a scene has no clipboard, so the copy is dropped and no
			// "copied" feedback is shown.
			var clipboard = _app.Faults.Scene?.Clipboard;
			if (clipboard is null) return;
			clipboard.SetText(FaultService.CopyText(group));
			_app.Faults.ShowCopied(group);
		};
	}

	static Parts Compose(ShellDescription? description)
	{
		var shell = new MonitorShell(description);
		var overview = new OverviewPage();
		var faults = new FaultsPage();

		var pages = new Dictionary<string, UiElement>(StringComparer.Ordinal)
		{
			[MonitorShell.Destinations.Overview] = overview,
			[MonitorShell.Destinations.Faults] = faults,
		};

		foreach (var (name, reason) in NotBuilt)
			pages[name] = new StubPage(name, reason);

		shell.Nav.SelectionChanged += index =>
		{
			if (index < 0 || index >= shell.Nav.Items.Count) return;
			// The dictionary is read at selection time, so an entry replaced by MountSettings is
			// what the next navigation shows.
			if (pages.TryGetValue(shell.Nav.Items[index].Text, out var page)) shell.ShowPage(page);
		};
		overview.FaultsRequested += _ => shell.SelectDestination(MonitorShell.Destinations.Faults);

		shell.ShowPage(overview);
		shell.SelectDestination(MonitorShell.Destinations.Overview);

		return new Parts(shell, overview, faults, pages, new PendingWork());
	}

	/// <summary>Reloads both read models after a write, so the page shows what was actually
	/// stored rather than what was optimistically toggled — counts move with
	/// unresolved/acknowledged state, and the row itself should match the group's fresh row.</summary>
	async Task WriteThenReloadAsync(Func<CancellationToken, Task> write)
	{
		// The write finishes before either read, so the reloads see its result. A failed write
		// skips both reloads.
		await write(CancellationToken.None);
		await ShowCountsAsync(CancellationToken.None);
		await ShowFaultsAsync(CancellationToken.None);
	}

	public string Key => "monitor";
	public string Label => "Monitoring";
	public IconGlyph Glyph => IconGlyph.AlertOctagon;
	public ModuleShell? Shell => _app.Shell;
	public OverviewPage Overview => _app.Overview;
	public IReadOnlyDictionary<string, UiElement> Pages => _app.Pages;
	public FaultsPage Faults => _app.Faults;
	public PendingWork? Pending => _app.Pending;

	/// <inheritdoc />
	/// <remarks>If the stub Settings page is the page on screen right now it is swapped
	/// live, so a surface mounted after navigation shows up without the
	/// visitor having to leave and come back.</remarks>
	public void MountSettings(UiElement surface)
	{
		ArgumentNullException.ThrowIfNull(surface);
		var pages = _app.Pages;
		// Checked before the entry is replaced, while the stub is still the value under this key.
		var wasShown = ReferenceEquals(_app.Shell.CurrentPage, pages[MonitorShell.Destinations.Settings]);
		pages[MonitorShell.Destinations.Settings] = surface;
		if (wasShown) _app.Shell.ShowPage(surface);
	}

	/// <summary>Populates the Applications filter from what is actually stored, so a fresh
	/// install shows nothing to choose between and the first real error is what populates
	/// this — nothing is seeded or invented.</summary>
	public async Task LoadAsync(CancellationToken ct = default)
	{
		var apps = await _faults.AppsAsync(ct);
		_app.Overview.ShowApps(apps);
		_app.Faults.ShowApps(apps);

		await ShowCountsAsync(ct);
		await ShowFaultsAsync(ct);
		if (_settings is not null) await _settings.LoadAsync(ct);
	}

	async Task ShowCountsAsync(CancellationToken ct)
	{
		// All bounds come from one clock reading so they agree with each other. The date is the
		// UTC date, not the local one.
		var now = _clock.GetUtcNow();
		var query = new FaultCountsQuery(
			now.AddDays(-7),
			now.AddHours(-1),
			DateOnly.FromDateTime(now.UtcDateTime),
			7,
			null);
		_app.Overview.Show(await _faults.CountsAsync(query, ct));
	}

	async Task ShowFaultsAsync(CancellationToken ct)
	{
		// The list is capped at FaultsPageSize groups and reads the page's current filter at call
		// time.
		var groups = await _service.ListAsync(new FaultQuery(_app.Faults.App, null, _app.Faults.MinLevel, _app.Faults.IncludeResolved, FaultsPageSize), ct);
		_app.Faults.Show(groups);
	}

	/// <summary>Loads occurrences for the opened group, ignoring the result if another group
	/// has been opened since — there is no request cancellation plumbed through the page.</summary>
	async Task OpenAsync(FaultGroup group, CancellationToken ct)
	{
		var occurrences = await _service.OccurrencesAsync(group.Fingerprint, ct);
		// The group opened now is compared by fingerprint. If another group was opened meanwhile,
		// this stale result is dropped.
		if (_app.Faults.Selected?.Fingerprint == group.Fingerprint) _app.Faults.ShowOccurrences(occurrences);
	}

	sealed record Parts(MonitorShell Shell, OverviewPage Overview, FaultsPage Faults, Dictionary<string, UiElement> Pages, PendingWork Pending);
}
