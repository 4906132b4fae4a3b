using Ixrito.Application;
using Ixrito.Monitor.Application;
using Ixrito.Settings;

namespace Ixrito.Monitor;

/// <summary>Contributes Monitoring's retention setting to the host's Settings: one shared
/// collection, each module adding its own defined items.</summary>
public sealed class MonitorSettingsContributor : ISettingsContributor
{
	/// <summary>The id of the setting for how many days occurrences are kept.</summary>
	public const string OccurrencesKeptDays = "monitor.occurrencesKeptDays";

	/// <summary>This module's own grouping within its own settings.</summary>
	public const string RetentionCategory = "Retention";
	public const string OccurrencesKeptLabel = "Occurrences kept for (days)";
	public string Module => "monitor";

	public void Contribute(SettingsSchema schema)
	{
		ArgumentNullException.ThrowIfNull(schema);

		// The default of 30 must match the fallback in MonitorSettingsBinding.LoadAsync, or a
		// fresh store and the Settings page disagree.
		schema.Register(new SettingDefinition
		{
			Id = OccurrencesKeptDays,
			Kind = SettingKind.Integer,
			Label = OccurrencesKeptLabel,
			Default = 30,
			Category = RetentionCategory,
			Description = "How long a fault occurrence and its stack trace are kept before the database drops it. " +
				"Shortening this deletes every occurrence older than the new window. Fault groups are kept forever, " +
				"so a group's count outlives the occurrences it counted.",
			Scope = SettingScope.Local,
		});
	}
}

/// <summary>Keeps the occurrence retention in the host's settings store and in
/// <see cref="IFaultRetention"/> in step.</summary>
public sealed class MonitorSettingsBinding
{
	readonly SettingsStore _host;
	readonly IFaultRetention _retention;
	readonly PendingWork _pending;
	/// <summary>The value last read from or saved to <see cref="IFaultRetention"/>; null until
	/// <see cref="LoadAsync"/> has read one, and while that value is written to the host, so the
	/// write is not taken for a change.</summary>
	int? _known;

	public MonitorSettingsBinding(SettingsStore host, IFaultRetention retention, PendingWork pending)
	{
		_host = host ?? throw new ArgumentNullException(nameof(host));
		_retention = retention ?? throw new ArgumentNullException(nameof(retention));
		_pending = pending ?? throw new ArgumentNullException(nameof(pending));
		_host.Changed += () =>
		{
			// Changes are ignored before the first load and while LoadAsync writes its own value.
			if (_known is not { } known) return;
			var days = _host.GetInt(MonitorSettingsContributor.OccurrencesKeptDays, null);
			// A missing value or one under 1 day is never saved, and neither is an unchanged one.
			if (days >= 1 && days != known) _pending.Track(SaveAsync(days));
		};
	}

	public async Task LoadAsync(CancellationToken ct = default)
	{
		// A null retention reads as 30 days. Math.Round rounds half to even, so 60 hours (2.5
		// days) shows as 2 and 84 hours (3.5 days) as 4.
		var days = (int)Math.Round((await _retention.GetAsync(ct).ConfigureAwait(false) ?? TimeSpan.FromDays(30)).TotalDays);
		// Cleared so the Changed event raised by Set is not mistaken for a user edit.
		_known = null;
		_host.Set(MonitorSettingsContributor.OccurrencesKeptDays, days, SettingsStore.Layer.Local);
		_known = days;
	}

	async Task SaveAsync(int days)
	{
		// Set before the await, so a repeated Changed carrying the same value does not queue a
		// second save.
		_known = days;
		await _retention.SetAsync(TimeSpan.FromDays(days)).ConfigureAwait(false);
	}
}
