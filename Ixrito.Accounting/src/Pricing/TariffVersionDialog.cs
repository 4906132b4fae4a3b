using Ixrito.Accounting.Application.Pricing;
using Ixrito.Markup;

namespace Ixrito.Accounting.Pricing;

/// <summary>
/// "New rate version" and "End date", full-size dialogs (23abf5e): asking for one date and a rate is not the
/// editor versioning a tariff means, and this dialog IS that editor. Neither pane closes the row it answers for,
/// so the command reports whether to close and this one does: Saved fires only on an answer.
/// </summary>
public sealed class TariffVersionDialog : Dialog
{
    private readonly Func<Task<RateOutcome>> _commit;
    private readonly Action<Task> _track;
    private readonly Body _body;

    public FrameDispatcher? Ui { get; set; }

    public event Action<Tariff>? Saved;

    /// <summary>New version: a 'from' date, a rate, and the unit. The unit usually carries forward.</summary>
    public static TariffVersionDialog NewVersion(RateService service, Tariff tariff, DateOnly today,
        Action<Task> track)
    {
        // Prefer the version in force today; if none covers today, fall back to the
        // latest-starting version so its unit still carries forward. With no versions at all the
        // unit starts empty.
        var current = tariff.On(today) ?? tariff.Versions.OrderByDescending(v => v.EffectiveFrom).FirstOrDefault();
        var body = new Body("Effective from", withRate: true)
        {
            Date = { SelectedDate = today },
            Unit = { Text = current?.Unit ?? "" }
        };
        return new TariffVersionDialog("New version · " + tariff.Code, "Add version", body,
            d => service.SaveNewVersionAsync(tariff, d.Date.SelectedDate, d.Rate.Text, d.Unit.Text), track);
    }

    /// <summary>
    /// End date: one date. Saying when a rate stops being in force is not "deleting" it (so no confirmation sits
    /// under it, 23abf5e), but it CAN leave a channel uncovered, and that consequence is said beside the date.
    /// </summary>
    public static TariffVersionDialog EndDate(RateService service, Tariff tariff, DateOnly today,
        Action<Task> track)
    {
        var body = new Body("End date", withRate: false, consequence: true) { Date = { SelectedDate = today } };
        return new TariffVersionDialog("End date · " + tariff.Code, "End date", body,
            d => service.EndDateAsync(tariff, d.Date.SelectedDate), track);
    }

    private TariffVersionDialog(string title, string action, Body body,
        Func<TariffVersionDialog, Task<RateOutcome>> commit, Action<Task> track)
    {
        _body = body;
        _track = track;
        // The commit closure reads the dialog's own fields at click time, so the values used are
        // the ones the user last typed, not those at construction.
        _commit = () => commit(this);
        Width = 440;
        Title = title;
        Content = body;
        CancelButton = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        ActionButton = new Button { Text = action, Variant = ButtonVariant.Primary };
        CancelButton.Clicked += Close;
        // The submit task is handed to the caller's tracker instead of being awaited in the click
        // handler, so its failures surface there.
        ActionButton.Clicked += () => _track(SubmitAsync());
        Buttons.Add(CancelButton);
        Buttons.Add(ActionButton);
    }

    public Button CancelButton { get; }
    public Button ActionButton { get; }

    public DatePicker Date => _body.Date;
    public TextBox Rate => _body.Rate;
    public TextBox Unit => _body.Unit;

    /// <summary>The field labels, in order: what an Average style asserts (one per field, 952d2e4).</summary>
    public IReadOnlyList<string> FieldLabels => _body.Labels;

    /// <summary>What this date will do, said beside it; null on the "New version" body.</summary>
    public string? Consequence => _body.Consequence is { IsVisible: true } c ? c.Text : null;

    /// <summary>The refused message while the form is open; null when it is not refusing.</summary>
    public string? Refusal => _body.Error.IsOpen ? _body.Error.Message : null;

    public async Task SubmitAsync()
    {
        // The save runs without the UI context, so the switch back to Ui must come before any
        // field, layout or event is touched; the service's outcome carries either a refusal or the
        // saved tariff.
        var outcome = await _commit().ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        if (outcome.Refusal is { } refusal)
        {
            _body.Error.Message = refusal;
            _body.Error.IsOpen = true;
            // Layout re-measures now because an open refusal adds its wrapped height plus one
            // Block to PreferredHeight.
            Layout();
            return;
        }
        // The 1.7 reopen: the message is a property and stays, and layout measures what is OPEN. So the refusal's
        // seven lines went on counting after the date was corrected, and the corrected body sat two-thirds hollow.
        _body.Error.IsOpen = false;
        Close();
        // Saved fires only after a non-refused outcome, after the dialog has closed; the code
        // assumes Saved is set whenever Refusal is null.
        Saved?.Invoke(outcome.Saved!);
    }

    /// <summary>Date, rate, per: labelled rows inside the dialog's frame, and the refusal beneath them.</summary>
    private sealed class Body : Panel, IDialogContent
    {
        private const float LabelH = 16, FieldH = 30, Gap = 6, Block = 14, ConsequenceH = 36;
        internal readonly DatePicker Date = new();
        internal readonly TextBox Rate;
        internal readonly TextBox Unit;
        internal readonly TextBlock? Consequence;
        internal readonly InfoBar Error = new()
        {
            Severity = InfoBarSeverity.Error,
            Title = "That will not do",
            IsClosable = false,
            IsOpen = false,
            WrapMessage = true
        };

        /// <summary>Every laid-out row, date first, ONE list: the labels AND the field painter read it.</summary>
        private readonly List<(TextBlock Label, UiElement Field)> _rows = [];

        public Body(string dateLabel, bool withRate, bool consequence = false)
        {
            AddRow(dateLabel, Date);
            if (consequence)
            {
                Consequence = new TextBlock { FontSize = 12.5f };
                Children.Add(Consequence);
            }
            if (withRate)
            {
                Rate = new TextBox { Placeholder = "455.00" };
                Unit = new TextBox { Placeholder = "move" };
                AddRow("Rate", Rate);
                AddRow("Per", Unit);
            }
            Children.Add(Error);
        }

        /// <summary>
        /// A fresh snapshot each read, in the order rows were added: date first, then Rate and Per
        /// when present.
        /// </summary>
        internal IReadOnlyList<string> Labels => [.. _rows.Select(r => r.Label.Text)];

        private void AddRow(string label, UiElement field)
        {
            var l = new TextBlock { FontSize = 12.5f, Text = label };
            _rows.Add((l, field));
            Children.Add(l);
            Children.Add(field);
        }

        /// <summary>
        /// Each field row costs 16+30+6+14 = 66, so the rate body's three rows take 198 before the
        /// consequence line or any open refusal are added.
        /// </summary>
        public float PreferredHeight =>
            _rows.Count * (LabelH + FieldH + Gap + Block) + (Consequence is null ? 0 : ConsequenceH + Block)
            + (Error.IsOpen ? ErrorHeight + Block : 0);

        /// <summary>
        /// Before the first layout Bounds.Width is zero, so the refusal is measured at 408 to give
        /// a usable first height.
        /// </summary>
        private float ErrorHeight => Error.MeasuredHeight(Bounds.Width > 0 ? Bounds.Width : 408);
    }
}
