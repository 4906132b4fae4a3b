/*
 * Holds the composed drayage application: the shell, the home page, a read-only page map, one
 * required init-only property per feature page, and the pending work. A separate mutable
 * Navigation table, keyed by page name, can be replaced entry by entry after construction.
 * MountSettings swaps the table's Settings entry and, if that page is on screen, shows the
 * replacement through the shell.
 */
using Ixrito.Application;


namespace Ixrito.Drayage;

public sealed record DrayageApp(DrayageShell Shell, DrayageHomePage Home, IReadOnlyDictionary<string, UiElement> Pages)
{
    /// <summary>
    /// Not required, so it stays null unless an object initializer sets it, and MountSettings then
    /// refuses to run.
    /// </summary>
    internal Dictionary<string, UiElement> Navigation
    {
        get;
        init;
    }

    public required PlacesPage Places
    {
        get;
        init;
    }

    public required TerminalsPage Terminals
    {
        get;
        init;
    }

    public required ShippingLinesPage ShippingLines
    {
        get;
        init;
    }

    public required LanesPage Lanes
    {
        get;
        init;
    }

    public required QuotesPage Quotes
    {
        get;
        init;
    }

    public required BookingsPage Bookings
    {
        get;
        init;
    }

    public required OrdersPage Orders
    {
        get;
        init;
    }

    public required ContainersPage Containers
    {
        get;
        init;
    }

    public required EquipmentPage Equipment
    {
        get;
        init;
    }

    public required CitiesPage Cities
    {
        get;
        init;
    }

    public required RatesPage Rates
    {
        get;
        init;
    }

    public required TariffsPage Tariffs
    {
        get;
        init;
    }

    public required ZonesPage Zones
    {
        get;
        init;
    }

    public required ServiceAreaPage ServiceArea
    {
        get;
        init;
    }

    /// <summary>
    /// This value is not stored: each read goes through ServiceArea, so it always reflects that
    /// page's current map.
    /// </summary>
    public MapPage Map => ServiceArea.Map;

    public required DriversPage Drivers
    {
        get;
        init;
    }

    public required YardsPage Yards
    {
        get;
        init;
    }

    public required YardPage Yard
    {
        get;
        init;
    }

    public required AppointmentsPage Appointments
    {
        get;
        init;
    }

    public required DispatchPage Dispatch
    {
        get;
        init;
    }

    public required OrganizationsPage Organizations
    {
        get;
        init;
    }

    public required ContactsPage Contacts
    {
        get;
        init;
    }

    public required BillingPage Billing
    {
        get;
        init;
    }

    public required PendingWork Work
    {
        get;
        init;
    }

    // Replaces the Settings entry of the page table with the given surface and
    // shows it right away if the Settings page is the one currently on screen.
    public void MountSettings(UiElement surface)
    {
        ArgumentNullException.ThrowIfNull(surface);

        // Turns a missing table into an InvalidOperationException with an explanation, not a
        // NullReferenceException.
        var navigation = Navigation ?? throw new InvalidOperationException("This app was not composed by DrayageHostedModule, so its rail has no page table to mount into.");

        // This must be read before the entry is replaced, because afterwards it would compare
        // against the new surface. The comparison is by reference, and the indexer throws if no
        // "Settings" key exists.
        var showing = ReferenceEquals(Shell.CurrentPage, navigation["Settings"]);

        navigation["Settings"] = surface;

        // Otherwise the shell's current page is left as it is.
        if (showing) Shell.ShowPage(surface);
    }
}
