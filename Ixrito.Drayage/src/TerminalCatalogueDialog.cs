using Ixrito.Drayage.Application;

namespace Ixrito.Drayage;

/// <summary>
/// Add terminals from the SMDG terminal catalogue: which ports on the bar (the seaports in your list,
/// or all), a search, eight rows a page, and Add, which files the ticked terminals through
/// <see cref="TerminalService.AddFromCatalogueAsync"/>. A terminal already on file cannot be ticked
/// again; one whose port is not a seaport in your list says so, since adding it files the port too.
/// </summary>
public sealed class TerminalCatalogueDialog : Dialog
{
    /// <summary>Rows on one page of the picker.</summary>
    public const int PageSize = 8;

    /// <summary>What the dialog leaves out of the picker the spec draws; it draws every part.</summary>
    public static IReadOnlyList<string> NotDrawn { get; } = [];

    private static readonly (CataloguePorts Ports, string Label)[] Ports =
    [
        (CataloguePorts.InYourList, "Ports in your list"),
        (CataloguePorts.All, "All ports"),
    ];

    private readonly TerminalService _service;
    private readonly ComboBox _ports = new();
    private readonly Dictionary<string, CatalogueTerminal> _picked = new(StringComparer.Ordinal);
    private long _total;
    private int _onFile;
    private int _generation;
    private bool _binding;

    public TerminalCatalogueDialog(TerminalService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Title = "Add terminals from the catalogue";
        TitleGlyph = ModuleShell.GlyphFor("add");
        Width = 820;

        _ports.Items.AddRange(Ports.Select(p => p.Label));
        _ports.SelectedIndex = 0;

        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        var add = new Button { Text = "Add", Variant = ButtonVariant.Primary, Glyph = ModuleShell.GlyphFor("add"), IsEnabled = false };
        Body = new CatalogueBody([(_ports, 200f)],
            "A terminal whose port is not in your list adds that port as well, to be classified there.", cancel, add);
        Body.Note.Text = "SMDG terminal codes. Tick the terminals to add; operator and time zone are filled in afterwards.";
        Body.Search.Placeholder = "Code, name or port";
        Body.Pager.PageSize = PageSize;
        Body.Results.EmptyMessage = "No terminal matches.";
        Body.Results.Columns.Add(CatalogueBody.Column("code", "SMDG", GridLength.Pixels(80), r => Row(r).Entry.Code, mono: true));
        Body.Results.Columns.Add(CatalogueBody.Column("name", "Name", GridLength.Star(2), r => Row(r).Entry.Name));
        Body.Results.Columns.Add(CatalogueBody.Column("locode", "Port", GridLength.Pixels(80), r => Row(r).Entry.Locode, mono: true));
        Body.Results.Columns.Add(CatalogueBody.Column("operator", "Operator", GridLength.Star(1), r => Row(r).Entry.Operator is { Length: > 0 } o ? o : "—"));
        Body.Results.Columns.Add(CatalogueBody.Column("state", "", GridLength.Pixels(110),
            r => Row(r).InList ? "On file" : Row(r).AddsPort ? "Adds its port" : ""));
        // A terminal already on file is shown but cannot be picked again.
        Body.Results.CanTickItem = r => !Row(r).InList;
        Body.Results.TicksChanged += Ticked;
        Content = Body;

        cancel.Clicked += Close;
        add.Clicked += () => Working?.Invoke(CommitAsync());
        _ports.SelectionChanged += _ => Requery();
        Body.Search.TextChanged += _ => Requery();
        Body.Pager.PageChanged += page => { if (!_binding) Working?.Invoke(QueryAsync(page)); };
    }

    /// <summary>The picker laid out inside the dialog.</summary>
    internal CatalogueBody Body { get; }

    /// <summary>Where the results are shown; null stays on the current thread.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>A catalogue read or the add, handed to the owner to await.</summary>
    public event Action<Task>? Working;

    /// <summary>Raised after Add with the terminals filed, before the dialog closes.</summary>
    public event Action<IReadOnlyList<Terminal>>? Committed;

    /// <summary>The terminals ticked so far, on any page.</summary>
    public IReadOnlyList<CatalogueTerminal> Picked => [.. _picked.Values];

    /// <summary>Reads the first page.</summary>
    public Task LoadAsync(CancellationToken ct = default) => QueryAsync(1, ct);

    /// <summary>Reads one page under the bar's filter and shows it; a newer read wins over an older one.</summary>
    public async Task QueryAsync(int page, CancellationToken ct = default)
    {
        await FrameSwitch.SwitchTo(Ui);
        var generation = ++_generation;
        var ports = _ports.SelectedIndex >= 0 ? Ports[_ports.SelectedIndex].Ports : CataloguePorts.All;
        var text = Body.Search.Text;
        (IReadOnlyList<CatalogueTerminalRow> Rows, long Total, int TerminalsTotal) result;
        try
        {
            result = await _service.CatalogueAsync(text, ports, (Math.Max(1, page) - 1) * PageSize, PageSize, ct)
                .ConfigureAwait(false);
        }
        catch (TerminalCatalogueUnavailableException unavailable)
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
        _onFile = result.TerminalsTotal;
        Body.Results.EmptyMessage = "No terminal matches.";
        _binding = true;
        try
        {
            Body.Results.ClearTicks();
            Body.Results.Items.Clear();
            Body.Results.Items.AddRange(result.Rows);
            // Picks made on another page, or before the filter changed, stay ticked where they show.
            foreach (var row in result.Rows.Where(r => _picked.ContainsKey(r.Entry.Id)))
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

    /// <summary>Files the ticked terminals, hands them on and closes.</summary>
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
        var ticked = Body.Results.TickedItems.Cast<CatalogueTerminalRow>().ToHashSet();
        foreach (var row in Body.Results.Items.Cast<CatalogueTerminalRow>())
        {
            if (ticked.Contains(row)) _picked[row.Entry.Id] = row.Entry;
            else _picked.Remove(row.Entry.Id);
        }
        ShowFoot();
    }

    private void ShowFoot()
    {
        Body.Foot.Text = CatalogueBody.FootText((int)Math.Min(int.MaxValue, _total), _picked.Count, _onFile);
        Body.Add.Text = CatalogueBody.AddLabel(_picked.Count, "terminal", "terminals");
        Body.Add.IsEnabled = _picked.Count > 0;
    }

    private static CatalogueTerminalRow Row(object row) => (CatalogueTerminalRow)row;
}
