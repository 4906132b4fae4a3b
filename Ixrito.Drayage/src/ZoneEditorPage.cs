using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>The Zone editor page: creates or edits a zone's name, basis and postal codes,
/// effective from a chosen date with a reason. Codes held by other zones on that date are
/// named in the footer, and the fallback zone is shown read-only.</summary>
public sealed class ZoneEditorPage : Grid
{
    public ZoneEditorPage(ZoneService service, Zone? zone)
    {
        // The editor needs a service for every load, check and save, so a null one fails at
        // construction.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Editing = zone;

        // The form is built in new mode when no zone is given.
        Form = RecordForm.Build(DrayageContracts.Form("zones.form.json"), zone is null);
        Form.Frame.RecordNoun = "zone";

        // Changing the codes or the From date rechecks which other zones hold those codes on that
        // date.
        Codes.TokensChanged += () => Working?.Invoke(CheckAsync());
        EffectiveFrom.SelectedDateChanged += _ => Working?.Invoke(CheckAsync());
        Form.Frame.CancelRequested += () => Closed?.Invoke(false);
        Form.Frame.BackRequested += () => Closed?.Invoke(false);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(Form.Frame.Root, 0, 0);
    }

    private readonly ZoneService _service;

    /// <summary>The shared record-form shell: header, subline, body, footer, Cancel/Save.</summary>
    public RecordForm Form { get; }

    /// <summary>The zone being edited, or null for a new one.</summary>
    public Zone? Editing { get; }

    public FrameDispatcher? Ui { get; set; }

    public event Action<bool>? Closed;

    public event Action<Task>? Working;

    /// <summary>The header state after the last check.</summary>
    public string State { get; private set; } = "";

    /// <summary>Parts of the form not drawn yet, so a test sees the gap rather than guessing at it.</summary>
    public IReadOnlyList<string> NotDrawn => [
        .. DrayageContracts.FormNotDrawn(Form.Contract),
        "Postal codes: the state → city → code picker (PostalCodePicker, on main) and its Move here / Undo move wait on its rows — the city_postal reference table, not loaded yet (AB#3399); codes are typed as tokens meanwhile",
        "Country, States and Counties (filter-only) narrow the picker, so they come with it (AB#3399)",
        "'Override of' reads the city a zone overrides; overrides are created from Cities, whose data is AB#3399",
    ];

    /// <summary>Why a save was refused, if it was; null otherwise.</summary>
    public string? Refusal { get; private set; }

    public TextBox Name => Form.Field<TextBox>("name");
    public TextBox Basis => Form.Field<TextBox>("basis");
    public DatePicker EffectiveFrom => Form.Field<DatePicker>("effFrom");
    public TextBox Reason => Form.Field<TextBox>("reason");
    public TokenBox Codes => Form.Field<TokenBox>("codes") ?? FindTokens(Form.BodyFor(Form.ActiveTab))
        ?? throw new InvalidOperationException("zones.form.json draws no token list for its codes.");

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var today = _service.Today;
        // A new zone starts with no codes; an existing one starts with the codes it holds today.
        var codes = Editing is null
            ? Array.Empty<string>()
            : await _service.CodesOnAsync(Editing.Id, today, ct).ConfigureAwait(false);

        await FrameSwitch.SwitchTo(Ui);
        // The fields are filled inside LoadRecord, and the From date always starts at today.
        Form.Frame.LoadRecord(() =>
        {
            Name.Text = Editing?.Name ?? "";
            Basis.Text = Editing?.Basis ?? "";
            EffectiveFrom.SelectedDate = today;
            Reason.Text = "";
            Codes.Tokens.Clear();
            foreach (var code in codes)
            {
                Codes.AddToken(code);
            }
        });

        // The check runs once after loading so the header and footer reflect the loaded codes.
        await CheckAsync(ct).ConfigureAwait(false);

        // The fallback zone is shown but every field and the code list are disabled, and the save
        // rule explains why.
        if (Editing is { IsFallback: true })
        {
            await FrameSwitch.SwitchTo(Ui);
            foreach (var field in Form.Fields.Values)
            {
                field.IsEnabled = false;
            }
            // The token list is disabled separately because it may be found in the body rather
            // than among the form's fields.
            Codes.IsEnabled = false;
            Form.Frame.ShowSaveRule("The fallback is the system’s floor. It is never edited or deleted.", false);
        }
    }

    /// <summary>Who else holds a code on the From date, as named in the footer. Non-null once a
    /// check has found a clash.</summary>
    public string? OtherHolders { get; private set; }

    public async Task CheckAsync(CancellationToken ct = default)
    {
        // With no From date chosen, the check uses the service's today.
        var date = EffectiveFrom.SelectedDate ?? _service.Today;
        var held = await _service.OtherHoldersAsync(Editing?.Id, Codes.Tokens.ToArray(), date, ct).ConfigureAwait(false);

        await FrameSwitch.SwitchTo(Ui);

        State = ZoneService.HeaderState(Editing is null, Codes.Tokens.Count);
        // The names, when someone else holds a code on the effective date.
        OtherHolders = held.Count > 0 ? ZoneService.AlsoHeld(held) : null;

        Form.Frame.ShowHeader(Editing is null ? "New zone" : $"{Editing.Id} · {Editing.Name}", Form.Contract.Subline, State);

        // The footer, with its date and any other holders, is shown only when the form can save;
        // otherwise only the save state is refreshed.
        if (Form.CanSave && Form.Contract.Footer is { } line)
        {
            var footer = line.Replace("{effFrom}", Date(date), StringComparison.Ordinal);
            Form.Frame.ShowFooter(OtherHolders is null ? footer : $"{OtherHolders} {footer}", canSave: true);
        }
        else
        {
            Form.RefreshSave();
        }
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // SaveAsync refuses the fallback itself as well as the disabled form, so a direct call
        // cannot edit it.
        if (Editing is { IsFallback: true })
        {
            Refusal = "The fallback is the system’s floor. It is never edited or deleted.";
            return;
        }

        // A new zone is staged from a blank zone; only name and basis come from the form, with the
        // codes, date and reason passed alongside.
        var staged = (Editing ?? new Zone("", "", ZoneKind.Zone, null, null, "")) with
        {
            Name = Name.Text,
            Basis = Basis.Text,
        };

        var (saved, refusal) = await _service.SaveEditAsync(
            staged,
            create: Editing is null,
            Codes.Tokens.ToArray(),
            EffectiveFrom.SelectedDate ?? _service.Today,
            Reason.Text,
            ct).ConfigureAwait(false);

        await FrameSwitch.SwitchTo(Ui);

        // A missing saved zone counts as refused even without a reason, shown as an empty rule.
        if (saved is null || refusal is not null)
        {
            Refusal = refusal;
            Form.Frame.ShowSaveRule(refusal ?? "", true);
            return;
        }

        Refusal = null;
        Form.Frame.MarkSaved();
        // Closed(true) is raised only after a successful save; cancel and back raise it with
        // false.
        Closed?.Invoke(true);
    }

    public override void Layout()
    {
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    /// <summary>The form's token list, searched for through the body's element tree.</summary>
    private static TokenBox? FindTokens(UiElement? node)
    {
        if (node is null)
        {
            return null;
        }
        // The search is depth-first and returns the first token list found.
        foreach (var child in node.Children)
        {
            if (child is TokenBox boxed)
            {
                return boxed;
            }
            if (FindTokens(child) is { } found)
            {
                return found;
            }
        }
        // A scrolled body keeps its content one down.
        return node is ScrollView scrolled ? FindTokens(scrolled.Content) : null;
    }

    public static string Date(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
