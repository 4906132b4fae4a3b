using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// Add or edit a place — a record form in a scene, not a dialog.
///
/// <para>Geometry and the dock capability come from <c>ports.form.json</c>. The temporary body under
/// Terminals is not part of that contract; <see cref="DrayageContracts.FormNotDrawn"/> names what is
/// still skipped.</para>
/// </summary>
public sealed class PlaceEditorPage : Grid
{
    private readonly PlaceService _service;

    /// <summary>The form, for a caller that wires its own branches.</summary>
    public RecordForm Form { get; }

    /// <summary>Every dotted path still skipped on this form, named so the gap cannot pass unnoticed.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.FormNotDrawn(Form.Contract);

    /// <summary>The place being edited; null when adding.</summary>
    public Place? Editing { get; }

    /// <summary>The temporary Terminals table, so a test reads it rather than replaces it.</summary>
    public ListView TerminalsList { get; }

    /// <summary>The reason of the most recent refused save, kept verbatim, or null.</summary>
    public string? Refusal { get; private set; }

    /// <summary>The marshal for the reload and the save result.</summary>
    public FrameDispatcher Ui { get; set; }

    /// <summary>
    /// The form has been left, either way, and it is time to close the scene; true when it was saved.
    /// </summary>
    public event Action<bool>? Closed;

    /// <summary>The save started from the frame, handed to the owner to drive; see
    /// <see cref="PlaceCatalogueDialog.Working"/>.</summary>
    public event Action<Task>? Working;

    /// <summary>
    /// Starts over an already-bound <paramref name="service"/>. The service is required: without one the
    /// page cannot load countries or save.
    /// </summary>
    /// <param name="terminalsHere">the terminals of this place, by name until a terminal page exists.</param>
    public PlaceEditorPage(PlaceService service, Place? place, IReadOnlyList<string>? terminalsHere = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Editing = place;

        // The form is built without a registry; adding is decided by a null place, which also
        // picks the header text below.
        Form = RecordForm.Build(DrayageContracts.Form("ports.form.json"), create: place is null,
                                registry: null);
        Form.Frame.RecordNoun = "port";
        Form.Frame.ShowHeader(place is null ? "New port" : place.ComposedLabel, Form.Contract.Subline,
                              place is null ? "New" : "In your list");

        // Temporary — a name-only table until the terminal section has its own body.
        ListView list = new() { Bounds = SkiaSharp.SKRect.Create(0, 0, 600, 300) };
        // A null list gives an empty table rather than a throw; each name is boxed because the
        // list holds objects.
        list.Items.AddRange((terminalsHere ?? Array.Empty<string>()).Select(n => (object)n));
        Form.SetTabBody("Terminals", list);
        TerminalsList = list;

        // Fill runs inside LoadRecord so the loaded values are the frame's baseline rather than
        // user edits.
        Form.Frame.LoadRecord(() => Fill(place));
        // The locode is the record's identity, so an existing place cannot change it.
        if (place is not null) Locode.IsEnabled = false;

        Form.Frame.CancelRequested += () => Closed?.Invoke(false);
        // Back and cancel both report false, so the owner closes the scene the same way whether or
        // not the form was touched.
        Form.Frame.BackRequested += () => Closed?.Invoke(false);          // back is cancel: nothing was saved
        // SaveAsync is started here and the unawaited task is handed out through Working; with no
        // subscriber its exceptions go unobserved.
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0, 1, 1);
    }

    /// <summary>
    /// The country of a place — an explicit reference to the master list, never a free-typed string.
    /// <para>A <see cref="LookupBox"/> over the ISO 3166 list.</para>
    /// </summary>
    public LookupBox Country => Form.Field<LookupBox>("country")
                                ?? throw new InvalidOperationException("ports.form.json has no lookup 'country'.");

    /// <summary>
    /// Why the countries could not be loaded, or null.
    /// </summary>
    public string? CountryProblem { get; private set; }

    private TextBox Locode => Form.Field<TextBox>("locode")!;

    /// <summary>The read-only line that shows the kind of the place.</summary>
    public TextBlock Functions => Form.Field<TextBlock>("fn")
                                  ?? throw new InvalidOperationException("ports.form.json has no read-only field 'fn'.");

    /// <summary>Loads the countries off the calling thread, then binds them.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        IReadOnlyList<IsoCountry> countries;
        try
        {
            // ConfigureAwait(false) lets the lookup finish off the frame thread; the switch below
            // brings the binding back onto it.
            countries = await _service.CountryChoicesAsync(ct).ConfigureAwait(false);
            CountryProblem = null;
        }
        catch (CountryDirectoryUnavailableException ex)
        {
            // An unavailable directory still binds, with an empty list, so the lookup stays usable
            // and CountryProblem carries the message.
            countries = Array.Empty<IsoCountry>();
            CountryProblem = ex.Message;
        }

        // Rows and selection are touched only after this switch, on the thread Ui marshals to.
        await FrameSwitch.SwitchTo(Ui);
        // Read before the reload, because clearing Rows could drop the selection; it is restored
        // after the new rows are in.
        string? held = Country.SelectedId;      // a reload must not clear what is being read out
        Form.Frame.LoadRecord(() =>
        {
            Country.Rows.Clear();
            Country.Rows.AddRange(countries.Select(c => new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["_id"] = c.Code, ["alpha2"] = c.Code, ["name"] = c.Name,
            }));
            Country.SelectedId = held;
        });
    }

    /// <summary>Saves, then reports back to whoever owns the list.</summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        // Read() runs before the await, so the values are taken on the calling thread, and the
        // result may complete elsewhere.
        PlaceSaved outcome = await _service.SaveAsync(Read(), ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);

        if (!outcome.Stored)
        {
            // Refused: the reason is shown and the form stays open.
            Refusal = outcome.Refusal;
            // A null refusal still shows a hard rule, with empty text, while Refusal keeps the
            // null.
            Form.Frame.ShowSaveRule(outcome.Refusal ?? "", true);
            return;
        }
        Refusal = null;
        // The frame owns the baseline and the rule.
        Form.Frame.MarkSaved();
        // Closed fires only after MarkSaved, so a closing owner sees a form with no pending
        // changes.
        Closed?.Invoke(true);
    }

    /// <inheritdoc cref="Grid.Layout" />
    public override void Layout()
    {
        // Widths come from the contract; the frame applies them.
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    private void Fill(Place? place)
    {
        Text("locode").Text = place?.Locode ?? "";
        Text("name").Text = place?.Name ?? "";
        Text("authority").Text = place?.Authority ?? "";

        // An empty or null country becomes no selection, not a lookup for an empty code.
        Country.SelectedId = string.IsNullOrEmpty(place?.Country) ? null : place!.Country;

        Text("tz").Text = place?.TimeZone ?? "";
        Functions.Text = PlaceFacts.KindLabel(place?.Kind ?? PlaceKind.Unknown);
    }

    /// <summary>
    /// Kind is not on the form: an edit keeps the place's kind and an add is always Other. A
    /// missing country is saved as an empty string.
    /// </summary>
    private Place Read() => new(Text("locode").Text, Text("name").Text, Editing?.Kind ?? PlaceKind.Unknown,
                                Text("authority").Text, Country.SelectedId ?? "", Text("tz").Text);

    /// <summary>The text input with this key. A missing key is a broken contract, not an absent widget.</summary>
    private TextBox Text(string key) => Form.Field<TextBox>(key)
                                        ?? throw new InvalidOperationException($"ports.form.json has no text field '{key}'.");
}
