using Ixrito.Administration.Application;
using Ixrito.Administration.Environments;
using Ixrito.Administration.Security;
using Ixrito.Administration.Shared;
using Ixrito.Administration.Shell;
using Ixrito.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Administration;

/// <summary>
/// Administration composed and wired: the shell, every page, the Tenant
/// Admin session, the environment picker and the settings.
/// </summary>
public sealed class AdministrationApp
{
    /// <summary>
    /// The security service does the reads and writes, while the Security page only shows what
    /// comes back from them.
    /// </summary>
    private readonly SecurityService _security;
    private readonly HubSources _hubSources;
    /// <summary>
    /// This is true only while FillSelector rebuilds the combo, so that the SelectionChanged events
    /// raised by Clear, AddRange and SelectedIndex are not taken as a user's choice.
    /// </summary>
    private bool _fillingSelector;

    /// <summary>
    /// Pages by destination name, so a page standing where one belongs can
    /// be called for by name when a session opens.
    /// </summary>
    private readonly Dictionary<string, UiElement> _pages = new(StringComparer.Ordinal);

    internal AdministrationApp(
        AdministrationShell shell,
        AdministrationOverviewPage overview,
        EnvironmentsPage environments,
        UnreachablePage unreachable,
        LockedPage locked,
        AdministrationSession session,
        EnvironmentContext context,
        SecurityPage security,
        SecurityService securityService,
        HubSources hubSources,
        PendingWork pending)
    {
        Shell = shell;
        Overview = overview;
        Environments = environments;
        Unreachable = unreachable;
        Locked = locked;
        Session = session;
        Context = context;
        Pending = pending;
        Security = security;
        _security = securityService;
        _hubSources = hubSources;

        // These three pages are built by the composition, and every other destination gets a stub
        // from PageFor on its first visit.
        _pages["Overview"] = overview;
        _pages["Environments"] = environments;
        _pages["Security"] = security;

        // The lines, the source of hub facts among them, are shown before
        // any session is open.
        ShowLines(null);
    }

    /// <summary>The logged-in shell, edition-filtered.</summary>
    public AdministrationShell Shell { get; }

    /// <summary>The Overview page.</summary>
    public AdministrationOverviewPage Overview { get; }

    /// <summary>Per-environment administration.</summary>
    public EnvironmentsPage Environments { get; }

    /// <summary>The page a signed-out install shows, naming why.</summary>
    public UnreachablePage Unreachable { get; }

    /// <summary>The page shown where the session holds nothing.</summary>
    public LockedPage Locked { get; }

    /// <summary>The Tenant Admin acquisition and its three modes.</summary>
    public AdministrationSession Session { get; }

    /// <summary>The single environment most pages act on.</summary>
    public EnvironmentContext Context { get; }

    /// <summary>The security pipeline, with the boundary's reads and test run.</summary>
    public SecurityPage Security { get; }

    /// <summary>Work started in response to the UI, tracked until it completes.</summary>
    public PendingWork Pending { get; }

    /// <summary>Every page, by destination name.</summary>
    public IReadOnlyDictionary<string, UiElement> Pages => _pages;

    /// <summary>How the edition is held; <c>null</c> before a session opens.</summary>
    public SessionMode? Mode => Session.Current?.Mode;

    /// <summary>A destination's page, created on first visit.</summary>
    public UiElement PageFor(string destination)
    {
        // A destination that has not been seen before gets a stub, and that stub is cached, so
        // later visits return the same instance.
        if (!_pages.TryGetValue(destination, out var page))
        {
            _pages[destination] = page = AdministrationStubs.StubFor(destination);
        }

        return page;
    }

    /// <summary>
    /// Reach the platform, put the shell up, and load everything real.
    /// </summary>
    /// <param name="ct">Cancellation.</param>
    public async Task OpenAsync(CancellationToken ct = default)
    {
        var state = await Session.OpenAsync(ct);
        await ApplyOpenedAsync(state, ct);
    }

    private async Task ApplyOpenedAsync(SessionState state, CancellationToken ct)
    {
        Apply(state);
        // Only a Tenant Admin session goes on to read environments and security. FeatureUser and
        // NoEdition stop here, leaving the context whatever Apply offered it.
        if (state.Mode is not SessionMode.FeatureAdmin)
        {
            return;
        }

        // The picker's list and the environments page's grid are one read,
        // offered to the context once and rendered twice.
        await Environments.RefreshAsync(ct);
        // The context is offered only environments from the grid that have just been read. The
        // selector is refilled afterwards so that it reflects the context's current choice.
        Context.Offer([.. Environments.Grid.Items.OfType<AdminEnvironment>()]);
        FillSelector();
        Security.Show(await _security.ReadAsync(ct));
    }

    /// <summary>Acquire the Tenant Admin edition — a prompt and a token.</summary>
    /// <param name="ct">Cancellation.</param>
    public async Task SignInAsync(CancellationToken ct = default)
    {
        var state = await Session.SignInAsync(ct);
        await ApplyOpenedAsync(state, ct);
    }

    /// <summary>Enforce the finding model, or stop for now.</summary>
    /// <param name="on">On to enforce.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task SetEnforcementAsync(bool on, CancellationToken ct = default)
    {
        var (_, overview) = await _security.SetEnforcementAsync(on, ct);
        Security.Show(overview);
    }

    /// <summary>
    /// Put an edition's real Settings page in the content host, showing it
    /// at once when Settings is the page on screen.
    /// </summary>
    public void MountSettings(UiElement surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // The replacement is shown at once only if the old Settings page is the one on screen.
        // Otherwise it waits in _pages until the next visit.
        var wasShown = _pages.TryGetValue("Settings", out var old)
            && Shell.CurrentPage == old;
        _pages["Settings"] = surface;
        if (wasShown)
        {
            Shell.ShowPage(surface);
        }
    }

    /// <summary>Apply one session state to the shell and the pages.</summary>
    internal void Apply(SessionState state)
    {
        // Sign-in is offered on the unreachable page only when the platform answered and asked for
        // an account. In every other case retry is offered instead, and the two are never both on.
        var canSignIn = Session.CanSignIn && state.Reach is PlatformReach.NoEdition;
        Locked.OfferSignIn(Session.CanSignIn);
        Unreachable.OfferSignIn(canSignIn);
        Unreachable.OfferRetry(!canSignIn);

        if (state.Mode is SessionMode.NoEdition)
        {
            Unreachable.Show(state);
            Shell.ShowRail(null);
            Shell.ShowPage(Unreachable);
            // With no edition there is nothing to choose from, so the context is emptied and the
            // selector is cleared to match.
            Context.Offer([]);
            FillSelector();
        }
        else
        {
            Locked.Show(state);
            // No "edition not held" destination: Overview plus what the
            // session holds.
            var rail = state.Edition!.Value;
            // On the first rail shown, Overview is the start, and after that the current selection
            // is kept. If the new edition's rail lacks it, SelectDestination fails and Overview is
            // used.
            var previous = Shell.RailEdition is null
                ? "Overview"
                : Shell.SelectedDestination ?? "Overview";
            // Pages for the rail's destinations are created before the rail is shown, so that any
            // selection it raises finds a page in place.
            foreach (var destination in AdministrationShell.Destinations.For(rail))
            {
                PageFor(destination);
            }

            Shell.ShowRail(rail);
            if (!Shell.SelectDestination(previous))
            {
                Shell.SelectDestination("Overview");
            }

            // ShowDestination is called directly, because the page shown must follow Mode even
            // when SelectDestination raised no change.
            ShowDestination(Shell.SelectedDestination ?? "Overview");
        }

        ShowLines(state);
    }

    /// <summary>The gear on the settings bar: Settings through the rail.</summary>
    internal void ShowSettings()
    {
        Shell.SelectDestination("Settings");
        ShowDestination("Settings");
    }

    /// <summary>Respond to a rail selection.</summary>
    /// <param name="index">The chosen rail item.</param>
    internal void OnRailSelection(int index)
    {
        // An index of -1 arrives when the rail loses its selection, for example when it is
        // cleared. Any out-of-range index is ignored.
        if (index < 0 || index >= Shell.Nav.Items.Count)
        {
            return;
        }

        // The rail item's text is also the destination name used as the key in _pages.
        ShowDestination(Shell.Nav.Items[index].Text);
    }

    private void ShowDestination(string destination)
    {
        // A session without the Tenant Admin role holds nothing, and every
        // page but Settings wears that as a lock rather than half-answering.
        UiElement shown = Mode is SessionMode.FeatureUser && destination != "Settings"
            ? Locked
            : PageFor(destination);
        Shell.ShowPage(shown);
    }

    /// <summary>React to the selector: choose an environment or go manage them.</summary>
    /// <param name="index">The chosen item.</param>
    internal void OnSelectorChanged(int index)
    {
        if (_fillingSelector || index < 0)
        {
            return;
        }

        // Indexes beyond Available can only be the trailing "Manage environments…" entry, which
        // exists only for FeatureAdmin.
        if (index >= Context.Available.Count)
        {
            // The last item is the door to managing environments.
            FillSelector();
            Shell.SelectDestination("Environments");
            return;
        }

        Context.Choose(Context.Available[index].Id);
    }

    /// <summary>Show the context's current selection in the selector.</summary>
    internal void ShowContext() => FillSelector();

    private void FillSelector()
    {
        _fillingSelector = true;
        // The finally block clears the flag even when filling throws, so that later user choices
        // are not ignored.
        try
        {
            var combo = Shell.EnvironmentSelector;
            combo.Items.Clear();
            combo.Items.AddRange(Context.Available.Select(EnvironmentContext.Label));
            if (Mode is SessionMode.FeatureAdmin)
            {
                combo.Items.Add("Manage environments…");
            }

            combo.IsEnabled = Mode is SessionMode.FeatureAdmin;
            // The current environment's index in Available is the same as its index in the combo,
            // because the labels are added in the same order. If the id is not found the index is
            // -1, which clears the selection.
            combo.SelectedIndex = Context.Current is { } current
                ? Context.Available.ToList().FindIndex(e => e.Id == current.Id)
                : -1;
        }
        finally
        {
            _fillingSelector = false;
        }
    }

    /// <summary>
    /// A null state means no session has opened yet, and each line in ShellLines has a wording for
    /// that case.
    /// </summary>
    private void ShowLines(SessionState state)
    {
        Shell.TitleBar.Title = ShellLines.Title(state);
        Shell.TitleBar.Tooltip = ShellLines.TitleTooltip(state);
        Shell.Status.Text = ShellLines.Status(state);
        // The hub sources are read from the bound list every time, so the lines reflect whatever
        // is bound at the moment of the call.
        Shell.ShowHubSources(ShellLines.HubSources(_hubSources.Bound));
    }
}

/// <summary>
/// The shell's one line each, said in terms of the three editions and the
/// platform as it is observed.
/// </summary>
public static class ShellLines
{
    /// <summary>What the organisation should be called, had the platform said.</summary>
    public const string OrganisationUnnamed = "organisation name not read";

    /// <summary>The title naming edition, customer and accounts.</summary>
    public static string Title(SessionState state)
    {
        if (state is null)
        {
            // No session yet.
            return "Ixrito Administration";
        }

        if (state.Mode is SessionMode.NoEdition)
        {
            return "Ixrito Administration · no edition · " + NoEditionReason(state.Reach);
        }

        var side = state.Edition is AdministrationEdition.Factory ? "factory install" : "your install · customer edition";
        if (state.Organisation is not { } organisation)
        {
            return "Ixrito Administration · " + side;
        }

        // The platform does not always say the firm's name.
        return string.IsNullOrEmpty(organisation.Name)
            ? $"Ixrito Administration · {OrganisationUnnamed} · {side}"
            : $"Ixrito Administration · {organisation.Name} · {side}";
    }

    /// <summary>What is said when the name could not be read, or null when it is known.</summary>
    public static string TitleTooltip(SessionState state)
    {
        // Only an opened session says anything about the organisation, so a null state and
        // NoEdition both give no tooltip.
        var organisation = state is { Mode: not SessionMode.NoEdition } ? state.Organisation : null;
        // The tooltip exists only for an organisation whose name is missing. A known name gives
        // null, and so does a missing organisation.
        if (organisation is not null and { Name: null or "" })
        {
            return organisation.Reason ?? "The platform did not say why the organisation name was not read.";
        }

        return null;
    }

    /// <summary>The status line: the platform, the edition and who is really there.</summary>
    public static string Status(SessionState state)
    {
        if (state is null)
        {
            return "Reading the platform…";
        }

        if (state.Mode is SessionMode.NoEdition)
        {
            if (state.Address is null)
            {
                return "no platform bound";
            }

            return state.Address + " · " + NoEditionStatus(state.Reach);
        }

        // Only the host of an absolute address is shown. An address that does not parse is
        // reported as no platform bound.
        var platform = state.Address is { } address && Uri.TryCreate(address, UriKind.Absolute, out var uri)
            ? uri.Host
            : "no platform bound";
        var side = state.Edition is AdministrationEdition.Factory ? "factory edition" : "customer edition";
        var parts = new List<string>(2) { platform, side };
        // NoEdition reach with a held edition means the edition is known but nobody has signed in,
        // so no account is shown.
        if (state.Reach is PlatformReach.NoEdition)
        {
            parts.Add("not signed in");
        }
        else if (state.Account is { } account)
        {
            parts.Add(state.Mode is SessionMode.FeatureUser
                ? account + " (no Tenant Admin role)"
                : account + " (Tenant Admin)");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Any reach that is not named here, Unreachable among them, falls to the last arm.
    /// </summary>
    private static string NoEditionReason(PlatformReach reach) => reach switch
    {
        PlatformReach.NoEdition => "sign-in needed",
        PlatformReach.Forbidden => "platform refused this account",
        PlatformReach.EditionUnknown => "platform named no edition",
        _ => "platform unreachable",
    };

    private static string NoEditionStatus(PlatformReach reach) => reach switch
    {
        PlatformReach.NoEdition => "needs a signed-in account",
        PlatformReach.Forbidden => "refused this account",
        PlatformReach.EditionUnknown => "named no edition",
        _ => "not answering",
    };

    /// <summary>The named source of hub facts, as said on the status line.</summary>
    public static string HubSources(IReadOnlyList<string> bound)
        => "hub sources: " + (bound.Count == 0 ? "none bound" : string.Join(" · ", bound));
}

/// <summary>The Administration module as the host knows it.</summary>
public sealed class AdministrationHostedModule : IHostedModule
{
    private readonly AdministrationApp _app;

    /// <summary>Compose the whole module over its services.</summary>
    /// <param name="options">The edition this install is.</param>
    /// <param name="environments">Environment administration.</param>
    /// <param name="session">The Tenant Admin acquisition and its modes.</param>
    /// <param name="context">The single environment pages act on.</param>
    /// <param name="security">The security pipeline and its boundary reads.</param>
    /// <param name="hubSources">The source of hub facts.</param>
    public AdministrationHostedModule(
        AdministrationOptions options,
        EnvironmentsService environments,
        AdministrationSession session,
        EnvironmentContext context,
        SecurityService security,
        HubSources hubSources)
    {
        ArgumentNullException.ThrowIfNull(hubSources);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(environments);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(security);
        _app = Compose(
            options.Edition,
            AdministrationShellDocument.TryDescribe(options.Edition, out var note),
            environments,
            session,
            context,
            security,
            hubSources);
        // The review must be able to tell this install's shell from a
        // documentless one without reading the UI framework's runtime tree.
        ShellNote = note;
    }

    /// <summary>
    /// Every page of this shell — the default and the destinations
    /// navigation names — wired to its services.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Composing reads nothing. The composition root calls
    /// <see cref="LoadAsync" />, which opens the session — acquiring the
    /// edition and, for a Tenant Admin, loading environments and the
    /// security overview.
    /// </para>
    /// <para>
    /// Each destination shows its own page. The unreachable page drives its
    /// buttons through the session itself, which acquires the edition.
    /// </para>
    /// </remarks>
    private static AdministrationApp Compose(
        AdministrationEdition edition,
        ShellDescription description,
        EnvironmentsService environments,
        AdministrationSession session,
        EnvironmentContext context,
        SecurityService security,
        HubSources hubSources)
    {
        var shell = new AdministrationShell(edition, description);
        var overview = new AdministrationOverviewPage(
            "Whether the platform is reachable and which edition it runs, environments Ready, every module's faults and last boot, key adoption, enforcement and Graph consent, each tile saying how it fails. Waiting on a health provider bound through Monitor's adapter, and the tiles themselves.");
        var app = new AdministrationApp(
            shell,
            overview,
            new EnvironmentsPage(environments),
            new UnreachablePage(),
            new LockedPage(),
            session,
            context,
            new SecurityPage(),
            security,
            hubSources,
            pending: new(null));
        // A rail page is created for every destination of the install's edition before any session
        // opens, so that the rail never points at a missing page.
        foreach (var destination in AdministrationShell.Destinations.For(edition))
        {
            app.PageFor(destination);
        }

        shell.Nav.SelectionChanged += app.OnRailSelection;
        shell.EnvironmentSelector.SelectionChanged += app.OnSelectorChanged;
        // These handlers start async work without awaiting it. Pending tracks each task so that it
        // is still observed until it completes.
        app.Unreachable.RetryRequested += () => app.Pending.Track(app.OpenAsync());
        app.Unreachable.ChangeUrlRequested += app.ShowSettings;
        app.Unreachable.SignInRequested += () => app.Pending.Track(app.SignInAsync());

        // The locked page's door is the same act: a sign-in prompt and a
        // token.
        app.Locked.SignInRequested += () => app.Pending.Track(app.SignInAsync());
        app.Context.Changed += _ => app.ShowContext();
        app.Security.EnforcementRequested += on => app.Pending.Track(app.SetEnforcementAsync(on));
        // The shell starts on Overview. Apply later keeps that selection or falls back to Overview
        // when the session opens.
        shell.ShowPage(overview);
        shell.SelectDestination("Overview");
        return app;
    }

    /// <summary>What the shell document said about itself, surviving a document it did not find.</summary>
    public string ShellNote { get; }

    /// <inheritdoc />
    public string Key => "administration";

    /// <inheritdoc />
    public string Label => "Administration";

    /// <inheritdoc />
    public IconGlyph Glyph => ModuleShell.GlyphFor("lock");

    /// <inheritdoc />
    public ModuleShell Shell => _app.Shell;

    /// <summary>The composed app behind the shell.</summary>
    public AdministrationApp App => _app;

    /// <inheritdoc />
    public Task LoadAsync(CancellationToken ct = default) => _app.OpenAsync(ct);
}

/// <summary>Registers the Administration module into the host's container.</summary>
public static class AdministrationModuleRegistration
{
    /// <summary>Add every Administration service and the module itself.</summary>
    /// <remarks>
    /// One process has one edition. Asking for the other fails with a
    /// previous registration still standing, so the edition can never be
    /// the defaulted one by accident.
    /// </remarks>
    /// <param name="services">The service collection, mutated.</param>
    /// <param name="edition">The edition this install is.</param>
    /// <exception cref="InvalidOperationException">Another edition is already installed.</exception>
    public static IServiceCollection AddAdministrationModule(
        this IServiceCollection services,
        AdministrationEdition edition = AdministrationEdition.Customer)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAddSingleton keeps the first registration and silently drops a
        // second — including a second one asking for the other edition, which
        // would otherwise be served as this one. One process has one edition,
        // so asking for the other is refused rather than defaulted.
        var first = services.FirstOrDefault(d => d.ServiceType == typeof(AdministrationOptions))?.ImplementationInstance
            as AdministrationOptions;
        if (first is not null && first.Edition != edition)
        {
            throw new InvalidOperationException(
                $"Administration is already registered as the {first.Edition} edition; this call asked for {edition}. " +
                "An install has one edition.");
        }

        AdministrationServiceRegistration.AddAdministrationServices(services);
        // TryAdd means a repeated call with the same edition adds nothing.
        services.TryAddSingleton(new AdministrationOptions(edition));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedModule, AdministrationHostedModule>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Ixrito.Settings.ISettingsContributor, AdministrationSettings>());
        // Single throws if the module is not among the hosted modules, and also if more than one
        // of it is there. TryAddEnumerable keeps it at exactly one.
        services.TryAddSingleton(sp => sp.GetServices<IHostedModule>().OfType<AdministrationHostedModule>().Single());
        return services;
    }
}
