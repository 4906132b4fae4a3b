using Ixrito.Drayage.Application;

namespace Ixrito.Drayage;

/// <summary>
/// Add ports from the UN/LOCODE catalogue: a country and a kind on the bar, a search, eight rows a
/// page with the places already in your list first (they cannot be ticked again), and Add, which
/// writes the ticked places through <see cref="PlaceService.AddFromCatalogueAsync"/>.
/// </summary>
public sealed class PlaceCatalogueDialog : Dialog
{
    /// <summary>Rows on one page of the picker.</summary>
    public const int PageSize = 8;

    /// <summary>The country filter's first entry: no narrowing.</summary>
    public const string AllCountries = "All countries";

    private static readonly (LocodeKind Kind, string Label)[] Kinds =
    [
        (LocodeKind.All, "All kinds"),
        (LocodeKind.Seaports, "Seaports"),
        (LocodeKind.RailTerminals, "Rail terminals"),
        (LocodeKind.InlandDepots, "Inland depots"),
    ];

    private readonly PlaceService _service;
    private readonly ComboBox _country = new();
    private readonly ComboBox _kind = new();
    private readonly Dictionary<string, LocodeEntry> _picked = new(StringComparer.Ordinal);
    private IReadOnlyList<IsoCountry> _countries = [];
    private string? _home;
    private int _inYourList;
    private long _total;
    private int _generation;
    private bool _binding;

    public PlaceCatalogueDialog(PlaceService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Title = "Add ports from the catalogue";
        TitleGlyph = ModuleShell.GlyphFor("add");
        Width = 760;

        _country.Items.Add(AllCountries);
        _country.SelectedIndex = 0;
        _kind.Items.AddRange(Kinds.Select(k => k.Label));
        _kind.SelectedIndex = 1;

        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        var add = new Button { Text = "Add", Variant = ButtonVariant.Primary, Glyph = ModuleShell.GlyphFor("add"), IsEnabled = false };
        Body = new CatalogueBody([(_country, 200f), (_kind, 160f)],
            "Places already in your list come first and are not added twice.", cancel, add);
        Body.Note.Text = "UN/LOCODE, the UNECE code list. Tick the places to add to your list.";
        Body.Search.Placeholder = "Code or name";
        Body.Pager.PageSize = PageSize;
        Body.Results.EmptyMessage = "No place matches.";
        Body.Results.Columns.Add(CatalogueBody.Column("locode", "UN/LOCODE", GridLength.Pixels(96), r => Row(r).Entry.Locode, mono: true));
        Body.Results.Columns.Add(CatalogueBody.Column("name", "Name", GridLength.Star(2), r => Row(r).Entry.Name));
        Body.Results.Columns.Add(CatalogueBody.Column("country", "Country", GridLength.Pixels(72), r => Row(r).Entry.Country, mono: true));
        Body.Results.Columns.Add(CatalogueBody.Column("subdivision", "Subdivision", GridLength.Pixels(96), r => Row(r).Entry.Subdivision ?? "—"));
        Body.Results.Columns.Add(CatalogueBody.Column("kind", "Kind", GridLength.Star(1), r => PlaceFacts.KindLabel(PlaceFacts.KindOf(Row(r).Entry.Functions))));
        Body.Results.Columns.Add(CatalogueBody.Column("inList", "", GridLength.Pixels(110), r => Row(r).InList ? "In your list" : ""));
        // A place already in the list is shown but cannot be picked again.
        Body.Results.CanTickItem = r => !Row(r).InList;
        Body.Results.TicksChanged += Ticked;
        Content = Body;

        cancel.Clicked += Close;
        add.Clicked += () => Working?.Invoke(CommitAsync());
        _country.SelectionChanged += _ => Requery();
        _kind.SelectionChanged += _ => Requery();
        Body.Search.TextChanged += _ => Requery();
        Body.Pager.PageChanged += page => { if (!_binding) Working?.Invoke(QueryAsync(page)); };
    }

    /// <summary>The picker laid out inside the dialog.</summary>
    internal CatalogueBody Body { get; }

    /// <summary>Where the results are shown; null stays on the current thread.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>A catalogue read or the add, handed to the owner to await.</summary>
    public event Action<Task>? Working;

    /// <summary>Raised after Add with the places written, before the dialog closes.</summary>
    public event Action<IReadOnlyList<Place>>? Committed;

    /// <summary>The places ticked so far, on any page.</summary>
    public IReadOnlyList<LocodeEntry> Picked => [.. _picked.Values];

    /// <summary>Reads the countries and the home country (ranked first), then the first page.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var countries = await _service.CountryChoicesAsync(ct).ConfigureAwait(false);
        var home = await _service.HomeCountryAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        _countries = countries;
        _home = home;
        _binding = true;
        try
        {
            _country.Items.Clear();
            _country.Items.Add(AllCountries);
            _country.Items.AddRange(countries.Select(c => c.ComposedLabel));
            _country.SelectedIndex = 0;
        }
        finally
        {
            _binding = false;
        }
        await QueryAsync(1, ct).ConfigureAwait(false);
    }

    /// <summary>Reads one page under the bar's filters and shows it; a newer read wins over an older one.</summary>
    public async Task QueryAsync(int page, CancellationToken ct = default)
    {
        await FrameSwitch.SwitchTo(Ui);
        var generation = ++_generation;
        var country = _country.SelectedIndex > 0 && _country.SelectedIndex - 1 < _countries.Count
            ? _countries[_country.SelectedIndex - 1].Code
            : null;
        var kind = _kind.SelectedIndex >= 0 ? Kinds[_kind.SelectedIndex].Kind : LocodeKind.All;
        var text = Body.Search.Text;
        PlaceCataloguePage result;
        try
        {
            result = await _service.CatalogueAsync(text, country, kind, (Math.Max(1, page) - 1) * PageSize, PageSize, _home, ct)
                .ConfigureAwait(false);
        }
        catch (LocodeDirectoryUnavailableException unavailable)
        {
            await FrameSwitch.SwitchTo(Ui);
            if (generation != _generation) return;
            Body.Results.Items.Clear();
            Body.Results.EmptyMessage = unavailable.Message;
            Body.Results.Refresh();
            return;
        }

        await FrameSwitch.SwitchTo(Ui);
        if (generation != _generation) return;
        _total = result.Total;
        _inYourList = result.InYourList;
        Body.Results.EmptyMessage = "No place matches.";
        _binding = true;
        try
        {
            Body.Results.ClearTicks();
            Body.Results.Items.Clear();
            Body.Results.Items.AddRange(result.Rows);
            // Picks made on another page, or before a filter changed, stay ticked where they show.
            foreach (var row in result.Rows.Where(r => _picked.ContainsKey(r.Entry.Locode)))
                Body.Results.SetTicked(row, true);
            Body.Results.Refresh();
            Body.Pager.TotalItems = (int)Math.Min(int.MaxValue, result.Total);
            Body.Pager.CurrentPage = page;
        }
        finally
        {
            _binding = false;
        }
        ShowFoot();
    }

    /// <summary>Writes the ticked places, hands them on and closes.</summary>
    public async Task CommitAsync(CancellationToken ct = default)
    {
        if (_picked.Count == 0) return;
        var added = await _service.AddFromCatalogueAsync([.. _picked.Values], ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        _picked.Clear();
        Committed?.Invoke(added);
        Close();
    }

    private void Requery()
    {
        if (_binding) return;
        Working?.Invoke(QueryAsync(1));
    }

    private void Ticked()
    {
        if (_binding) return;
        var ticked = Body.Results.TickedItems.Cast<CatalogueRow>().ToHashSet();
        foreach (var row in Body.Results.Items.Cast<CatalogueRow>())
        {
            if (ticked.Contains(row)) _picked[row.Entry.Locode] = row.Entry;
            else _picked.Remove(row.Entry.Locode);
        }
        ShowFoot();
    }

    private void ShowFoot()
    {
        Body.Foot.Text = CatalogueBody.FootText((int)Math.Min(int.MaxValue, _total), _picked.Count, _inYourList);
        Body.Add.Text = CatalogueBody.AddLabel(_picked.Count, "port", "ports");
        Body.Add.IsEnabled = _picked.Count > 0;
    }

    private static CatalogueRow Row(object row) => (CatalogueRow)row;
}
