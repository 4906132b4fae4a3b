/*
 * Builds the communications module's screens and ties them to the application services. Compose
 * creates the shell and pages, maps each destination name to a page (with a stub for each unbuilt
 * destination) and swaps pages on navigation; the constructor adds a second navigation handler
 * that loads the shown destination and routes every page event to an async method. Each such
 * method reads or writes through a service and then refreshes the page from a fresh read. Tasks
 * started from events are handed to the app's PendingWork. LoadAsync fills the built pages one
 * after another, then settings when the binding exists.
 */
using Ixrito.Application;
using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Dashboard;
using Ixrito.Communications.Application.Messages;
using Ixrito.Communications.Application.Reporting;
using Ixrito.Communications.Channels;
using Ixrito.Communications.Dashboard;
using Ixrito.Communications.MessageLog;
using Ixrito.Communications.Reporting;
using Ixrito.Communications.Shared;
using Ixrito.Settings;

namespace Ixrito.Communications;

/// <summary>
/// The communications module's whole UI: composes <see cref="CommunicationsApp"/> (the rail and
/// every destination's page), loads each page from its service, and wires the pages' requests —
/// resend, export, switch a channel, configure its connection, change the period — back through
/// the services, then re-reads, so what is on screen is what was written.
/// </summary>
public sealed class CommunicationsHostedModule : IHostedModule
{
    /// <summary>Destinations not built yet, in rail order, each with what it is for.</summary>
    static readonly (string Name, string Reason)[] NotBuilt = [
        (CommunicationsShell.Destinations.Compose, "Writing a one-off message by hand. Modules and the assistant file messages through the dispatcher; there is no editor for a person yet."),
        (CommunicationsShell.Destinations.Directory, "The people messages go to and the suppressed addresses. Bounced addresses are suppressed already; the list has no page yet."),
        (CommunicationsShell.Destinations.Settings, "Communications' settings (attempts, minutes between attempts, sandbox) are on the host's Settings surface."),
    ];

    readonly CommunicationsApp _app;
    readonly OverviewService _overview;
    readonly MessageLogService _log;
    readonly DispatchService _dispatch;
    readonly ChannelService _channels;
    readonly ReportingService _reporting;
    readonly IMessageStore _messages;
    /// <summary>
    /// Null unless both settings stores were passed to the constructor.
    /// </summary>
    readonly CommunicationsSettingsBinding? _settings;

    public CommunicationsHostedModule(
        OverviewService overview,
        MessageLogService log,
        DispatchService dispatch,
        ChannelService channels,
        ReportingService reporting,
        IMessageStore messages,
        ShellDescription? shellDescription = null,
        ISettingsStore? moduleSettings = null,
        SettingsStore? hostSettings = null)
    {
        _overview = overview ?? throw new ArgumentNullException(nameof(overview));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
        _channels = channels ?? throw new ArgumentNullException(nameof(channels));
        _reporting = reporting ?? throw new ArgumentNullException(nameof(reporting));
        _messages = messages ?? throw new ArgumentNullException(nameof(messages));
        _app = Compose(shellDescription);
        // The binding is built only when both stores are given; otherwise LoadAsync skips settings.
        if (moduleSettings is not null && hostSettings is not null)
            _settings = new CommunicationsSettingsBinding(hostSettings, moduleSettings, _app.Pending);

        // Subscribed after Compose's own handler, so the page swap happens before the load.
        _app.Shell.Nav.SelectionChanged += index =>
        {
            // Guards against an index outside the rail, including -1 for no selection.
            if (index < 0 || index >= _app.Shell.Nav.Items.Count) return;
            // A stub destination yields null, so only real loads are handed to PendingWork.
            if (ShowDestinationAsync(_app.Shell.Nav.Items[index].Text, CancellationToken.None) is { } load)
                _app.Pending.Track(load);
        };

        var overviewPage = _app.Overview;
        // The event's period argument is not used; ShowOverviewAsync reads the page's own Period.
        overviewPage.PeriodChanged += _ => _app.Pending.Track(ShowOverviewAsync(CancellationToken.None));
        overviewPage.NavigateRequested += target => _app.Shell.SelectDestination(target);
        overviewPage.ComposeRequested += () => _app.Shell.SelectDestination(CommunicationsShell.Destinations.Compose);
        overviewPage.MessageOpened += message => _app.Pending.Track(OpenMessageAsync(message, CancellationToken.None));

        var logPage = _app.MessageLog;
        logPage.FilterChanged += _ => _app.Pending.Track(ShowLogAsync(CancellationToken.None));
        logPage.SearchRequested += _ => _app.Pending.Track(ShowLogAsync(CancellationToken.None));
        logPage.SelectionChanged += message => _app.Pending.Track(ShowDetailAsync(message, CancellationToken.None));
        logPage.ResendRequested += message => _app.Pending.Track(ResendAsync(message, CancellationToken.None));
        logPage.ExportRequested += () =>
        {
            // A page outside a scene, or a scene without file dialogs, has nowhere to ask.
            var path = logPage.Scene?.FileDialogs?.SaveFile("Export the message log", "message-log.csv");
            // Null means either no place to ask or a cancelled dialog; only the first gets a
            // notice, and a cancel is silent.
            if (path is null)
            {
                if (logPage.Scene?.FileDialogs is null) logPage.ShowExportNotice("This host has no file dialog to save the export with.", failed: true);
                return;
            }
            _app.Pending.Track(ExportAsync(path, CancellationToken.None));
        };

        var channelsPage = _app.Channels;
        channelsPage.EnabledChanged += (channel, on) =>
            _app.Pending.Track(WriteThenShowChannelsAsync(ct => _channels.SetEnabledAsync(channel.Id, on, ct)));
        channelsPage.ConfigureRequested += channel => _app.Pending.Track(ConfigureAsync(channel, CancellationToken.None));

        _app.Reporting.PeriodChanged += _ => _app.Pending.Track(ShowReportAsync(CancellationToken.None));
    }

    static CommunicationsApp Compose(ShellDescription? description)
    {
        var shell = new CommunicationsShell(description);
        var overview = new OverviewPage();
        var messageLog = new MessageLogPage();
        var channels = new ChannelsPage();
        var reporting = new ReportingPage();

        var pages = new Dictionary<string, UiElement>(StringComparer.Ordinal)
        {
            [CommunicationsShell.Destinations.Overview] = overview,
            [CommunicationsShell.Destinations.MessageLog] = messageLog,
            [CommunicationsShell.Destinations.Channels] = channels,
            [CommunicationsShell.Destinations.Reporting] = reporting,
        };
        // Stubs go into the same map, so the rail shows them like the built pages, while
        // ShowDestinationAsync has no load for them.
        foreach (var (name, reason) in NotBuilt)
            pages[name] = new StubPage(name, reason);

        shell.Nav.SelectionChanged += index =>
        {
            if (index < 0 || index >= shell.Nav.Items.Count) return;
            // A destination with no page in the map leaves the current page showing.
            if (pages.TryGetValue(shell.Nav.Items[index].Text, out var page)) shell.ShowPage(page);
        };

        // The overview is both shown and selected, so page and rail agree before any navigation.
        shell.ShowPage(overview);
        shell.SelectDestination(CommunicationsShell.Destinations.Overview);

        return new CommunicationsApp(shell, overview, messageLog, channels, reporting, pages, new PendingWork());
    }

    public string Key => "communications";
    public string Label => "Communications";
    public IconGlyph Glyph => IconGlyph.Mail;
    public ModuleShell Shell => _app.Shell;
    public CommunicationsApp App => _app;
    public PendingWork Pending => _app.Pending;

    /// <summary>Loads every built page, then the module's settings into the host's store.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Awaited in turn; a failing load stops the later ones and the settings load.
        await ShowOverviewAsync(ct);
        await ShowLogAsync(ct);
        await ShowChannelsAsync(ct);
        await ShowReportAsync(ct);
        if (_settings is not null) await _settings.LoadAsync(ct);
    }

    /// <summary>The load a destination needs when it is shown; null for a page that reads nothing.</summary>
    Task? ShowDestinationAsync(string destination, CancellationToken ct) => destination switch
    {
        CommunicationsShell.Destinations.Overview => ShowOverviewAsync(ct),
        CommunicationsShell.Destinations.MessageLog => ShowLogAsync(ct),
        CommunicationsShell.Destinations.Channels => ShowChannelsAsync(ct),
        CommunicationsShell.Destinations.Reporting => ShowReportAsync(ct),
        _ => null,
    };

    async Task ShowOverviewAsync(CancellationToken ct) =>
        _app.Overview.Show(await _overview.LoadAsync(_app.Overview.Period, ct));

    /// <summary>The log page the filter and search describe, against the all-time accepted total.</summary>
    async Task ShowLogAsync(CancellationToken ct)
    {
        var page = _app.MessageLog;
        var rows = await _log.RosterAsync(page.FilterState, page.SearchText, ct);
        // Summed over every report row from the earliest time, so rows of 120 and 30 accepted give
        // 150 whatever filter or search the page holds.
        var total = (await _messages.ReportAsync(DateTimeOffset.MinValue, ct)).Sum(r => r.Accepted);
        page.Show(rows, total);
    }

    async Task ShowDetailAsync(Message message, CancellationToken ct)
    {
        // The attempts are read before the selection is checked, so a slow read for an earlier row
        // cannot replace a newer row's detail.
        var attempts = await _messages.AttemptsAsync(message.Id, ct);
        // A row selected meanwhile wins; this stale detail is dropped.
        if (_app.MessageLog.Grid.SelectedItem is Message selected && selected.Id == message.Id)
            _app.MessageLog.Select(new MessageDetail(message, attempts));
    }

    /// <summary>From the overview: the log, cleared of any filter, with the message's record open.</summary>
    async Task OpenMessageAsync(Message message, CancellationToken ct)
    {
        // Cleared before the load so the message is not hidden by a filter; Reveal runs after the
        // load so its row is on the page.
        _app.MessageLog.ClearQuery();
        _app.Shell.SelectDestination(CommunicationsShell.Destinations.MessageLog);
        await ShowLogAsync(ct);
        _app.MessageLog.Reveal(message.Id);
    }

    async Task ResendAsync(Message message, CancellationToken ct)
    {
        // The log is re-read before revealing outcome.Message, since that message may not be among
        // the rows shown before the resend.
        var outcome = await _dispatch.ResendAsync(message.Id, ct);
        await ShowLogAsync(ct);
        // The detail is loaded only when Reveal found the row on the page.
        if (outcome.Message is { } current && _app.MessageLog.Reveal(current.Id))
            await ShowDetailAsync(current, ct);
        if (outcome.Queued) _app.MessageLog.ShowQueuedToast();
        if (outcome.Notice is { } notice) _app.MessageLog.ShowResendNotice(notice);
    }

    async Task ExportAsync(string path, CancellationToken ct)
    {
        var page = _app.MessageLog;
        try
        {
            int rows;
            // Written as UTF-8 without a byte-order mark, replacing any existing file; the writer
            // is closed before the notice reports the count.
            await using (var writer = new StreamWriter(path, append: false, new System.Text.UTF8Encoding(false)))
                rows = await _log.ExportAsync(page.FilterState, page.SearchText, writer, ct);
            // The count uses the current culture's grouping, so 1250 rows read "1,250 messages" in
            // English, and one row reads "1 message".
            page.ShowExportNotice($"{rows:N0} message{(rows == 1 ? "" : "s")} exported to {path}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            page.ShowExportNotice($"The export could not be written: {e.Message}", failed: true);
        }
    }

    async Task ShowChannelsAsync(CancellationToken ct) =>
        _app.Channels.Show(await _channels.RosterAsync(ct));

    async Task WriteThenShowChannelsAsync(Func<CancellationToken, Task> write)
    {
        // Both steps ignore cancellation, so a started write is always followed by the re-read.
        await write(CancellationToken.None);
        await ShowChannelsAsync(CancellationToken.None);
    }

    /// <summary>Opens the connection dialog over the channel's saved connection (or a blank form).</summary>
    async Task ConfigureAsync(Channel channel, CancellationToken ct)
    {
        var connection = await _channels.ConnectionAsync(channel.Id, ct);
        // When the channels page is not in a scene there is nowhere to open the dialog, and the
        // read connection is dropped.
        if (_app.Channels.Scene is not { } scene) return;
        var dialog = new ChannelConnectionDialog(_channels, _app.Pending, channel, connection);
        // Each save re-reads the roster so the channels page matches the stored connection.
        dialog.Saved += _ => _app.Pending.Track(ShowChannelsAsync(CancellationToken.None));
        scene.ShowDialog(dialog);
    }

    async Task ShowReportAsync(CancellationToken ct) =>
        _app.Reporting.Show(await _reporting.LoadAsync(_app.Reporting.Period, ct));
}
