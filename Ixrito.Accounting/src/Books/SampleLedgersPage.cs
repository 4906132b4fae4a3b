using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Books;

/// <summary>
/// Choose a sample chart to make the books usable straight away. The chart
/// is copied into the book, and once copied the offer is hidden.
/// </summary>
public sealed class SampleLedgersPage : Panel, ICollapseAware
{
    const float Pad = 24, CardHeight = 96, Gap = 12, ControlHeight = 32;
    readonly SampleLedgerService _service;
    readonly IAccountingHostServices _host;
    float _collapseWidth;
    bool _creating;

    /// <inheritdoc/>
    public FrameDispatcher? Ui { get; set; }

    /// <inheritdoc/>
    public float CollapseWidth { get => _collapseWidth > 0f ? _collapseWidth : Bounds.Width; set => _collapseWidth = value; }

    /// <summary>The chart chosen, or <see langword="null"/> before anything is chosen.</summary>
    public string? ChosenId { get; private set; }

    /// <summary>Set once the chart has been copied; the offer never recurs.</summary>
    public bool IsSpent { get; private set; }

    /// <summary>The chart cards on offer.</summary>
    public IReadOnlyList<Tile> Cards => _cards;

    /// <summary>Fires after the chart has been copied.</summary>
    public event Action? Created;

    /// <summary>Raised when an action returns work to await on the UI thread.</summary>
    public event Action<Task>? Working;
    void Run(Task work) => Working?.Invoke(work);

    /// <summary>Copy the chosen chart in and drop the offer.</summary>
    public Button Create { get; } = new() { Text = "Create the books", Variant = ButtonVariant.Primary };

    readonly TextBlock _heading = new() { FontSize = 17, Text = "Choose a starting chart" };
    readonly TextBlock _note = new() { FontSize = 12.5f, Text = "The chart is copied into your book, not linked — you can change it afterwards." };
    readonly List<Tile> _cards = [];

    /// <summary>The offer is built once; it never leaves the visual tree.</summary>
    /// <param name="service">Lists and copies the samples.</param>
    /// <param name="host">Announces the result.</param>
    public SampleLedgersPage(SampleLedgerService service, IAccountingHostServices host)
    {
        _service = service;
        _host = host;
        Children.Add(_heading);
        Children.Add(_note);
        Children.Add(Create);
        Create.IsEnabled = false;
        Create.Clicked += () => Run(CreateAsync());
    }

    /// <summary>Lay the templates out as independent cards.</summary>
    public void Show(IReadOnlyList<SampleLedger> templates)
    {
        foreach (var old in _cards) Children.Remove(old);
        // Cards are rebuilt on every call, but ChosenId and the Create button state are kept from
        // any earlier choice.
        _cards.Clear();
        foreach (var template in templates)
        {
            var card = new Tile { Label = template.Name, Value = $"{template.AccountCount} accounts", Basis = template.Description };
            var id = template.Id;
            card.Clicked += () =>
            {
                ChosenId = id;
                // Only one card is bordered at a time, which marks the single choice.
                foreach (var c in _cards) c.ShowBorder = c == card;
                Create.IsEnabled = true;
            };
            _cards.Add(card);
            Children.Add(card);
        }
        Layout();
    }

    async Task CreateAsync()
    {
        // The chosen id is captured before the await so a click during the copy cannot change what
        // is marked spent.
        var id = ChosenId; if (id is null || _creating) return;
        _creating = true;
        try
        {
            await _service.CreateAsync(id).ConfigureAwait(false);
            await FrameSwitch.SwitchTo(Ui!);
            // IsSpent is set only after the copy finishes; if it throws, the offer stays available.
            IsSpent = true;
            _host.Notify("The chart was copied into your book.", AccountingNoticeSeverity.Success);
            Created?.Invoke();
            Layout();
        }
        finally
        {
            _creating = false;
        }
    }

    /// <inheritdoc/>
    public override void Layout()
    {
        var width = Bounds.Width;
        if (width <= 0 || Bounds.Height <= 0)
        {
            foreach (var child in Children) child.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }
        if (IsSpent)
        {
            // Once spent, only the heading remains visible; cards, note and Create get empty
            // rects.
            foreach (var child in Children) child.Arrange(SKRect.Empty);
            _heading.Arrange(SKRect.Create(Bounds.Left + Pad, Bounds.Top + Pad, Math.Max(0, width - 48), 24));
            base.Layout();
            return;
        }

        var left = Bounds.Left + Pad;
        var column = Math.Max(0, width - 48);
        var y = Bounds.Top + Pad;
        _heading.Arrange(SKRect.Create(left, y, column, 24)); y += 30;
        _note.Arrange(SKRect.Create(left, y, column, 18)); y += 30;

        // Cards per row depend on the column width: 900 or more gives 3, 600 or more gives 2,
        // otherwise 1.
        var perRow = column >= 900 ? 3 : column >= 600 ? 2 : 1;
        // Gaps come out before dividing: a 924 column gives (924 - 24) / 3 = 300 per card.
        var cardWidth = (column - Gap * (perRow - 1)) / perRow;
        for (var i = 0; i < _cards.Count; i++)
        {
            var row = i / perRow; var slot = i % perRow;
            _cards[i].Arrange(SKRect.Create(left + slot * (cardWidth + Gap), y + row * (CardHeight + Gap), cardWidth, CardHeight));
        }
        // Adds a full row of height for a partly filled row; five cards at three per row take two
        // rows.
        y += (float)Math.Ceiling((double)_cards.Count / perRow) * (CardHeight + Gap);
        Create.Arrange(SKRect.Create(left, y + Gap, 180, ControlHeight));
        base.Layout();
    }
}
