using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The carried design contracts — the same JSON the .NET Drawing host draws,
/// loaded through Markup, with the rows a host does not draw named here
/// rather than lost.
/// </summary>
public static class DrayageContracts
{
    /// <summary>
    /// The design contracts this prototype's screens are — every JSON the .NET
    /// Drawing host draws, carried unchanged, so a second host stamps the
    /// design rather than inventing one. The record forms sit beside their views.
    /// </summary>
    public static IReadOnlyList<string> Carried { get; } =
    [
        PlaceForm, TerminalForm,
        PlaceView, TerminalView, ShippingLineView, ShippingLineForm, LaneView, LaneForm, QuoteView, QuoteForm, BookingView, BookingForm,
        OrganizationView, ContactView, OrderView, OrderForm, ContainerView, EquipmentView, ContainerForm, EquipmentForm,
        CityView, RateView, RateForm, TariffView, TariffForm, BillingView, SettingsForm,
        ZoneView, ZoneForm, DriverView, DriverForm, YardForm, YardView, ServiceAreaForm, MapView,
    ];

    // ----- The carried set. -----
    public const string PlaceForm = "ports.form.json";
    /// <summary>
    /// Each name here is resolved by PathOf under the contracts/drayage folder, so these files must
    /// be copied there beside the binary.
    /// </summary>
    public const string TerminalForm = "terminals.form.json";
    public const string PlaceView = "ports.view.json";
    public const string TerminalView = "terminals.view.json";
    public const string ShippingLineView = "shipping-lines.view.json";
    public const string ShippingLineForm = "shipping-lines.form.json";
    public const string LaneView = "lanes.view.json";
    public const string LaneForm = "lanes.form.json";
    public const string QuoteView = "quotes.view.json";
    public const string QuoteForm = "quotes.form.json";
    public const string BookingView = "bookings.view.json";
    public const string BookingForm = "bookings.form.json";
    public const string OrganizationView = "organizations.view.json";
    public const string ContactView = "contacts.view.json";
    public const string OrderView = "orders.view.json";
    public const string ContainerView = "containers.view.json";
    public const string EquipmentView = "equipment.view.json";
    public const string ZoneForm = "zones.form.json";
    public const string CityView = "cities.view.json";
    public const string RateView = "rates.view.json";
    public const string RateForm = "rates.form.json";
    public const string SettingsForm = "drayage.settings.json";
    public const string BillingView = "billing.view.json";
    public const string TariffView = "tariffs.view.json";
    public const string TariffForm = "tariffs.form.json";
    public const string ZoneView = "zones.view.json";
    public const string DriverView = "drivers.view.json";
    public const string DriverForm = "drivers.form.json";
    public const string ContainerForm = "containers.form.json";
    public const string EquipmentForm = "equipment.form.json";
    public const string OrderForm = "orders.form.json";
    public const string YardForm = "yard.form.json";
    public const string YardView = "yard.view.json";
    public const string ServiceAreaForm = "service-area.form.json";
    public const string MapView = "map.view.json";

    /// <summary>The form rows the binder does not draw for one form contract, each named to its owner.</summary>
    public static IReadOnlyList<string> FormNotDrawn(RecordFormContract form)
    {
        // A null contract is rejected up front, before its NotDrawn rows are read.
        ArgumentNullException.ThrowIfNull(form);
        var rows = new List<string>();
        // Keeps the contract's own order and length: one labelled string per undrawn row,
        // duplicates included, and an empty list when the contract lists none.
        rows.AddRange(form.NotDrawn.Select(Named));
        return rows.AsReadOnly();
    }

    // Every form row the binder does not draw, named to the ticket or the
    // open decision that owns it.
    private static string Named(string row)
    {
        // The checks run in order and the first match wins, so a row carrying several markers
        // takes the earliest owner. Reordering these blocks changes which owner a row is labelled
        // with.
        if (row.Contains(".headerActs", StringComparison.Ordinal))
        {
            return row + " — the toolkit's AB#3507";
        }

        if (row.Contains(".automaticRating", StringComparison.Ordinal)
            || row.Contains(".oneBoxPerLine", StringComparison.Ordinal))
        {
            return row + " — the toolkit's AB#3508 (host-owned prose)";
        }

        if (row.Contains("].header:", StringComparison.Ordinal)
            || row.Contains("].target:", StringComparison.Ordinal)
            || row.Contains("].rule:", StringComparison.Ordinal))
        {
            return row + " — the toolkit's AB#3509";
        }

        // The firms-match rows wait on two open decisions.
        if (row.Contains(".firmsMatch", StringComparison.Ordinal))
        {
            return row + " — open decisions D24, D26";
        }

        // The relationship field that shares PostalCodeList's component name:
        // Markup types it first, then the toolkit shares it.
        if (row.Contains(".component:", StringComparison.Ordinal))
        {
            return row + " — the shared PostalCodeList: Markup's AB#3622, then AB#3581";
        }

        // These two are prefix tests, unlike the substring tests above, so they match only rows
        // that begin with "resolution:" or "overlap:".
        if (row.StartsWith("resolution:", StringComparison.Ordinal)
            || row.StartsWith("overlap:", StringComparison.Ordinal)
            || row.Contains(".otherHolders", StringComparison.Ordinal))
        {
            return row + " — AB#3581";
        }

        // A row no marker matches comes back unchanged rather than dropped, so every undrawn row
        // still appears in the result.
        return row;
    }

    /// <summary>The view rows the binder does not draw for one view contract.</summary>
    public static IReadOnlyList<string> ViewNotDrawn(MainViewContract view)
    {
        // A null contract is rejected up front, before its NotDrawn rows are read.
        ArgumentNullException.ThrowIfNull(view);
        var rows = new List<string>();
        // Same shape as the form path, but only the prefixes below are recognised; any other view
        // row passes through unlabelled.
        rows.AddRange(view.NotDrawn.Select(NamedView));
        return rows.AsReadOnly();
    }

    // The view-contract rows the binder does not draw, each named to its owner.
    private static string NamedView(string row)
    {
        // All four are prefix matches, so a marker appearing mid-row is not labelled.
        if (row.StartsWith("blade.empty.titleFrom:", StringComparison.Ordinal)
            || row.StartsWith("blade.incomplete:", StringComparison.Ordinal)
            || row.StartsWith("removedColumns:", StringComparison.Ordinal)
            || row.StartsWith("designNotes:", StringComparison.Ordinal))
        {
            return row + " — the toolkit's AB#3625";
        }

        return row;
    }

    /// <summary>The full path of a carried contract.</summary>
    public static string PathOf(string name) =>
        Path.Combine(AppContext.BaseDirectory, "contracts", "drayage", name);

    /// <summary>Loads a carried record-form contract by its file name.</summary>
    public static RecordFormContract Form(string name) =>
        RecordFormContract.Parse(Read(name));

    /// <summary>Loads a carried main-view contract by its file name.</summary>
    public static MainViewContract View(string name) =>
        MainViewContract.Parse(Read(name));

    /// <summary>Reads one string value kept under a key of an object property of a carried contract, or null when there is none.</summary>
    public static string? Keyed(string name, string property, string key)
    {
        // Parses the whole contract on each call and disposes it before returning, so nothing is
        // cached between reads. The value is null when the property is missing or not an object,
        // or when the key is missing or holds anything but a string; a number or nested object
        // under the key comes back as null, not as text.
        using var doc = System.Text.Json.JsonDocument.Parse(Read(name));
        return doc.RootElement.TryGetProperty(property, out var map)
            && map.ValueKind == System.Text.Json.JsonValueKind.Object
            && map.TryGetProperty(key, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()
            : null;
    }

    // A contract the package's build did not copy beside the binary is a
    // packaging error, not a reason to draw the wrong blades — fail loudly.
    private static string Read(string name)
    {
        var path = PathOf(name);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                $"The carried design contract {name} is not beside the binary. It ships in the package's contentFiles.", path);
        }

        // Read as text with File.ReadAllText's encoding detection, then handed to the caller's
        // parser.
        return File.ReadAllText(path);
    }
}
